// Stand-in for the AV-over-IP unit (an encoder or a decoder), which can't be had here. It answers
// the unit's text API in-process, as the unit would over the network, from a table of its
// settings. It is no model of the real unit's firmware.
namespace Stubs
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Dorrorel_Core.Interfaces.Communications;

    public class StandInUnit : IDorrorelCommunication
    {
        private const string Start = "CMD=START&";
        private const string End = "&CMD=END";

        // The unit's actions: accepted, but not settings that it stores.
        private static readonly string[] Actions = { "VIDEO.SEND_CEC_GENERIC", "UNIT.IR_SEND", "STREAM.CONNECT" };

        private readonly object _lock = new object();
        private readonly Dictionary<string, string> _settings;

        public StandInUnit(string model)
        {
            this._settings = new Dictionary<string, string>
            {
                ["UNIT.ID"] = model + "-0001",
                ["UNIT.MODEL"] = model,
                ["UNIT.FIRMWARE"] = "4.0.0",
                ["UNIT.FIRMWARE_DATE"] = "2026-01-01",
                ["UNIT.MAC_ADDRESS"] = "02:00:00:00:00:01",
                ["UNIT.SERIAL"] = "0001",
                ["UNIT.DUET_INSTALLED"] = "FALSE",
                ["UNIT.GPIO_IN1"] = "FALSE",
                ["UNIT.GPIO_IN2"] = "FALSE",
                ["UNIT.GPIO_OUT1"] = "FALSE",
                ["UNIT.GPIO_OUT2"] = "FALSE",
                ["GPIO.ENABLED"] = "TRUE",
                ["IR.ENABLED"] = "TRUE",
                ["IP.MODE"] = "DHCP",
                ["IP.ADDRESS"] = "127.0.0.2",
                ["IP.NETMASK"] = "255.0.0.0",
                ["IP.GATEWAY"] = "127.0.0.1",
                ["IP.DNS_SERVER"] = "127.0.0.1",
                ["IP.STATIC_ADDRESS"] = "127.0.0.3",
                ["IP.STATIC_NETMASK"] = "255.0.0.0",
                ["IP.STATIC_GATEWAY"] = "127.0.0.1",
                ["IP.STATIC_DNS_SERVER"] = "127.0.0.1",
                ["IP.VLAN_TRUNK_MODE"] = "FALSE",
                ["IP.VLAN_TAG_DANTE"] = "0",
                ["IP.VLAN_TAG_STREAM"] = "0",
                ["STREAM.HOST"] = "",
                ["STREAM.MODE"] = "MULTICAST",
                ["STREAM.AUDIO"] = "HDMI",
                ["USB.MODE"] = "AUTO",
                ["USB.KVM_FAST"] = "FALSE",
                ["USB.ENABLED"] = "TRUE",
                ["AUDIO.DAC_MUTE"] = "FALSE",
                ["AUDIO.DAC_MUX"] = "HDMI",
                ["AUDIO.HDMI_MUTE"] = "FALSE",
                ["AUDIO.MUTE"] = "FALSE",
                ["AUDIO.VOLUME"] = "50",
                ["AUDIO.INFO"] = "State: TRUE\nSource: HDMI\nType: PCM\nSample Freq: 48000\nSample Size: 24\nValid Ch: 2",
                ["VIDEO.HDCP_FORCE_ON"] = "OFF",
                ["VIDEO.HDCP_FORCE_OFF"] = "FALSE",
                ["VIDEO.GENLOCK"] = "FALSE",
                ["VIDEO.FORMAT"] = "AUTO",
                ["VIDEO.OUTPUT"] = "NORMAL",
                ["VIDEO.POWER_SAVE"] = "FALSE",
                ["VIDEO.SOURCE_TIMEOUT"] = "FALSE",
                ["VIDEO.OSD_TEXT"] = "",
                ["VIDEO.TIMING"] = "Timing Table\nHorizontal Resolution: 1920\nVertical Resolution: 1080\nRefresh Rate: 60\n" +
                                   "Signal Type: HDMI\nHDCP Present: TRUE\nHDCP Type: HDCP22\nHDCP Convert: NONE",
                ["VW.ENABLED"] = "TRUE",
                ["VW.ACTIVE"] = "FALSE",
                ["VW.MAX_COLUMNS"] = "1",
                ["VW.MAX_ROWS"] = "1",
                ["VW.COLUMN"] = "1",
                ["VW.ROW"] = "1",
                ["VW.OVERALL_WIDTH"] = "1920",
                ["VW.OVERALL_HEIGHT"] = "1080",
                ["VW.VISIBLE_WIDTH"] = "1920",
                ["VW.VISIBLE_HEIGHT"] = "1080",
                ["VW.ROTATE"] = "0",
                ["VW.STRETCH"] = "FIT"
            };
        }

        public event EventHandler<DataReceivedEventArgs> DataReceived;

        public event EventHandler<ConnectionChangedEventArgs> ConnectionChanged;

        public bool IsConnected { get; private set; }

        /// <summary>
        /// A setting by key, read or changed as on the unit itself (its web page, a new source).
        /// </summary>
        public string this[string key]
        {
            get { lock (this._lock) return this._settings[key]; }
            set { lock (this._lock) this._settings[key] = value; }
        }

        public void Connect() => this.SetConnected(true);

        public void Disconnect() => this.SetConnected(false);

        /// <summary>
        /// The answer arrives through DataReceived on another thread, as a network reply would.
        /// </summary>
        public Task SendAsync(string message)
        {
            var reply = this.Answer(message.EndsWith("\n") ? message.Substring(0, message.Length - 1) : message);
            Task.Run(() => this.DataReceived?.Invoke(this, new DataReceivedEventArgs { String = reply }));
            return Task.CompletedTask;
        }

        private void SetConnected(bool connected)
        {
            this.IsConnected = connected;
            this.ConnectionChanged?.Invoke(this, new ConnectionChangedEventArgs { IsConnected = connected });
        }

        private string Answer(string message)
        {
            if (!message.StartsWith(Start) || !message.EndsWith(End) || message.Length < Start.Length + End.Length)
                return "&API=No valid CMD=END found.";

            var pairs = message.Substring(Start.Length, message.Length - Start.Length - End.Length)
                .Split('&').Select(pair => pair.Split('=')).ToList();

            lock (this._lock)
            {
                if (pairs.Any(pair => pair.Length != 2 || !this.IsKnown(pair[0], pair[1])))
                    return "API.STATUS=BAD_COMMAND\n";

                var queries = pairs.Where(pair => pair[0].StartsWith("QUERY.")).ToList();

                if (queries.Count > 0)
                {
                    var keys = queries.SelectMany(query => query[0] switch
                    {
                        "QUERY.ALL" => this._settings.Keys.ToArray(),
                        "QUERY.VIDEO_TIMING" => new[] { "VIDEO.TIMING" },
                        "QUERY.AUDIO_INFO" => new[] { "AUDIO.INFO" },
                        _ => new[] { query[1] }
                    });
                    var status = queries.All(query => query[0] == "QUERY.KEY") ? "SUCCESS_QUERY_X" : "SUCCESS_QUERY";

                    return string.Join("&", queries.Select(query => query[0] + "=" + query[1])
                        .Concat(keys.Select(key => key + "=" + this._settings[key]))) + "&API.STATUS=" + status + "\n";
                }

                // UNIT.ID names the units addressed; it does not set the id.
                foreach (var pair in pairs.Where(pair => pair[0] != "UNIT.ID"))
                {
                    if (!Actions.Contains(pair[0]))
                        this._settings[pair[0]] = pair[1];
                    else if (pair[0] == "STREAM.CONNECT" && pair[1] == "TRUE")
                        this._settings["VIDEO.OUTPUT"] = "NORMAL";
                }

                return "&API.STATUS=SUCCESS\n";
            }
        }

        private bool IsKnown(string key, string value)
        {
            return key switch
            {
                "QUERY.ALL" or "QUERY.VIDEO_TIMING" or "QUERY.AUDIO_INFO" => true,
                "QUERY.KEY" => this._settings.ContainsKey(value),
                _ => this._settings.ContainsKey(key) || Actions.Contains(key)
            };
        }
    }
}
