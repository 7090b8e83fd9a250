/*
 * Tracks the unit's network settings, holding both the DHCP-reported values and a separate set of
 * static values. The public Address, DnsServer, Gateway and NetMask getters choose between the two
 * sets by DhcpMode at read time, so switching the mode alone changes what they return.
 * ProcessNewData normalises every address through ParseIpAddress, applies whichever keys are
 * present and returns whether any field changed. ChangedSinceUpdate reads and clears the shared
 * flag.
 */
namespace BrivoLin.State
{
    using System.Collections.Generic;

    public class Ip
    {
        private string _address = "";
        private string _dnsServer = "";
        private string _gateway = "";
        private DhcpModes _dhcpMode;
        private string _netMask = "";

        /// <summary>
        /// The static values reach callers through the public getters only when DhcpMode is not
        /// Dhcp.
        /// </summary>
        private string _staticAddress = "";
        private string _staticDnsServer = "";
        private string _staticGateway = "";
        private string _staticNetMask = "";
        private bool _vlanTrunkMode;
        private uint _vlanTagDante;
        private uint _vlanTagStream;
        /// <summary>
        /// Shared by all twelve setters, so a change to a static value counts even while the DHCP
        /// values are the ones being shown.
        /// </summary>
        private bool _changedSinceUpdate;

        internal Ip() { }

        public string Address
        {
            // Getter and setter use different fields outside DHCP mode. Setting Address always
            // writes the DHCP field, but reading it in any other mode returns the static one.
            get => this.DhcpMode == DhcpModes.Dhcp ? this._address : this._staticAddress;
            internal set
            {
                // Equals is called on the stored field. That field starts as an empty string, and
                // ProcessNewData only assigns ParseIpAddress output, so it is not null on that
                // path.
                if (!this._address.Equals(value))
                    this._changedSinceUpdate = true;
                
                this._address = value;
            }
        }

        public string DnsServer
        {
            get => this.DhcpMode == DhcpModes.Dhcp ? this._dnsServer : this._staticDnsServer;
            internal set
            {
                if (!this._dnsServer.Equals(value))
                    this._changedSinceUpdate = true;
                
                this._dnsServer = value;
            }
        }

        public string Gateway
        {
            get => this.DhcpMode == DhcpModes.Dhcp ? this._gateway : this._staticGateway;
            internal set
            {
                if (!this._gateway.Equals(value))
                    this._changedSinceUpdate = true;
                
                this._gateway = value;
            }
        }

        public DhcpModes DhcpMode
        {
            get => this._dhcpMode;
            internal set
            {
                if (this._dhcpMode != value)
                    this._changedSinceUpdate = true;
                
                this._dhcpMode = value;
            }
        }

        public string NetMask
        {
            get => this.DhcpMode == DhcpModes.Dhcp ? this._netMask : this._staticNetMask;
            internal set
            {
                if (!this._netMask.Equals(value))
                    this._changedSinceUpdate = true;
                
                this._netMask = value;
            }
        }

        /// <summary>
        /// Private, so only ProcessNewData can set the static values.
        /// </summary>
        private string StaticAddress
        {
            get => this._staticAddress;
            set
            {
                if (!this._staticAddress.Equals(value))
                    this._changedSinceUpdate = true;
                
                this._staticAddress = value;
            }
        }

        private string StaticDnsServer
        {
            get => this._staticDnsServer;
            set
            {
                if (!this._staticDnsServer.Equals(value))
                    this._changedSinceUpdate = true;
                
                this._staticDnsServer = value;
            }
        }

        private string StaticGateway
        {
            get => this._staticGateway;
            set
            {
                if (!this._staticGateway.Equals(value))
                    this._changedSinceUpdate = true;
                
                this._staticGateway = value;
            }
        }

        private string StaticNetMask
        {
            get => this._staticNetMask;
            set
            {
                if (!this._staticNetMask.Equals(value))
                    this._changedSinceUpdate = true;
                
                this._staticNetMask = value;
            }
        }
        
        public bool VlanTrunkMode
        {
            get => this._vlanTrunkMode;
            internal set
            {
                if (this._vlanTrunkMode != value)
                    this._changedSinceUpdate = true;
                
                this._vlanTrunkMode = value;
            }
        }
        
        public uint VlanTagDante
        {
            get => this._vlanTagDante;
            internal set
            {
                if (this._vlanTagDante != value)
                    this._changedSinceUpdate = true;
                
                this._vlanTagDante = value;
            }
        }
        
        public uint VlanTagStream
        {
            get => this._vlanTagStream;
            internal set
            {
                if (this._vlanTagStream != value)
                    this._changedSinceUpdate = true;
                
                this._vlanTagStream = value;
            }
        }

        /// <summary>
        /// Read-and-reset; because it is internal, any other reader in this library also clears the
        /// flag.
        /// </summary>
        internal bool ChangedSinceUpdate
        {
            get
            {
                var result = this._changedSinceUpdate;
                this._changedSinceUpdate = false;
                return result;
            }
        }

        internal bool ProcessNewData(IReadOnlyDictionary<string, string> ipData)
        {
            if (ipData.TryGetValue("ADDRESS", out var address))
                this.Address = address.ParseIpAddress();
            
            if (ipData.TryGetValue("DNS_SERVER", out var dnsServer))
                this.DnsServer = dnsServer.ParseIpAddress();
            
            if (ipData.TryGetValue("GATEWAY", out var gateway))
                this.Gateway = gateway.ParseIpAddress();
            
            if (ipData.TryGetValue("NETMASK", out var netMask))
                this.NetMask = netMask.ParseIpAddress();
            
            if (ipData.TryGetValue("STATIC_ADDRESS", out var staticAddress))
                this.StaticAddress = staticAddress.ParseIpAddress();
            
            if (ipData.TryGetValue("STATIC_DNS_SERVER", out var staticDnsServer))
                this.StaticDnsServer = staticDnsServer.ParseIpAddress();
            
            if (ipData.TryGetValue("STATIC_GATEWAY", out var staticGateway))
                this.StaticGateway = staticGateway.ParseIpAddress();
            
            if (ipData.TryGetValue("STATIC_NETMASK", out var staticNetMask))
                this.StaticNetMask = staticNetMask.ParseIpAddress();
            
            if (ipData.TryGetValue("MODE", out var dhcpMode))
                this.DhcpMode = dhcpMode.ParseEnum(DhcpModes.Dhcp);
            
            // Tags that fail to parse, including negative numbers, are stored as 0.
            if (ipData.TryGetValue("VLAN_TAG_DANTE", out var vlanTagDante))
                this.VlanTagDante = vlanTagDante.ParseUInt();
            
            if (ipData.TryGetValue("VLAN_TAG_STREAM", out var vlanTagStream))
                this.VlanTagStream = vlanTagStream.ParseUInt();
            
            if (ipData.TryGetValue("VLAN_TRUNK_MODE", out var vlanTrunkMode))
                this.VlanTrunkMode = vlanTrunkMode.ParseBool();

            // True if any of the twelve fields changed, even one not currently visible through the
            // mode-selected getters.
            return this.ChangedSinceUpdate;
        }
    }
}
