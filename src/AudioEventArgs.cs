/*
 * Event payload with the five audio values State.Audio tracks; setters are internal, so only this
 * library fills it.
 */
namespace BrivoLin
{
    using System;

    public class AudioEventArgs : EventArgs
    {
        public bool DacMute { get; internal set; }
        public DacMuxMode DacMux { get; internal set; }
        public bool HdmiMute { get; internal set; }
        public bool Mute { get; internal set; }
        public uint Volume { get; internal set; }
    }
}
