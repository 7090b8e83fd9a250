/*
 * Event payload for video output settings: format, genlock, HDCP overrides, on-screen text, power
 * save, source timeout and output. Setters are internal, so only this library fills it.
 */
namespace BrivoLin
{
    using System;

    public class VideoEventArgs : EventArgs
    {
        public VideoFormat Format { get; internal set; }
        public bool GenLock { get; internal set; }
        public bool HdcpForceOff { get; internal set; }
        public VideoHdcpForceOn HdcpForceOn { get; internal set; }
        public string OsdText { get; internal set; } = "";
        public bool PowerSave { get; internal set; }
        public bool SourceTimeout { get; internal set; }
        public VideoOutput Output { get; internal set; }
    }
}
