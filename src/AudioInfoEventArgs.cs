/*
 * Event payload mirroring State.AudioInfo: an on/off state plus text fields kept as received, each
 * defaulting to an empty string rather than null.
 */
namespace BrivoLin
{
    using System;

    public class AudioInfoEventArgs : EventArgs
    {
        public bool State { get; internal set; }
        public string Source { get; internal set; } = "";
        public string Type { get; internal set; } = "";
        public string SampleFreq { get; internal set; } = "";
        public string SampleSize { get; internal set; } = "";
        public string ValidChannels { get; internal set; } = "";
    }
}
