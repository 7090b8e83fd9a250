/*
 * Event payload mirroring the public values of State.Ip. It has no static-address fields, because
 * State.Ip already folds those into Address, DnsServer, Gateway and NetMask according to the mode.
 */
namespace BrivoLin
{
    using System;

    public class IpEventArgs : EventArgs
    {
        public string Address { get; internal set; } = "";
        public string DnsServer { get; internal set; } = "";
        public string Gateway { get; internal set; } = "";
        public DhcpModes DhcpMode { get; internal set; }
        public string NetMask { get; internal set; } = "";
        public bool VlanTrunkMode { get; internal set; }
        public uint VlanTagDante { get; internal set; }
        public uint VlanTagStream { get; internal set; }
    }
}
