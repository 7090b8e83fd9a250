/*
 * Event payload mirroring State.Device, except that IsEncoder is a plain settable flag here,
 * whereas State.Device derives it from the model name. String fields default to empty, not null.
 */
namespace BrivoLin
{
    using System;

    public class DeviceEventArgs : EventArgs
    {
        public bool DuetInstalled { get; internal set; }
        public bool IsEncoder { get; internal set; }
        public string MacAddress { get; internal set; } = "";
        public string Firmware { get; internal set; } = "";
        public string FirmwareDate { get; internal set; } = "";
        public string Id { get; internal set; } = "";
        public string Model { get; internal set; } = "";
        public string Serial { get; internal set; } = "";
    }
}
