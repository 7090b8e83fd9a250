/*
 * Event payload with the same host, mode and audio values that State.Stream tracks.
 */
namespace BrivoLin
{
    using System;

    public class StreamEventArgs : EventArgs
    {
        public StreamMode Mode { get; internal set; }
        public StreamAudio Audio { get; internal set; }
        public string Host { get; internal set; } = "";
    }
}
