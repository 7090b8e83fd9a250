/*
 * Event payload mirroring State.Usb's KVM fast flag, USB mode and enabled flag.
 */
namespace BrivoLin
{
    using System;

    public class UsbEventArgs : EventArgs
    {
        public bool KvmFast { get; internal set; }
        public UsbMode UsbMode { get; internal set; }
        public bool Enabled { get; internal set; }
    }
}
