namespace BrivoLin
{
    /// <summary>
    /// The audio carried in the stream, as the unit sends it under STREAM.AUDIO.
    /// </summary>
    public enum StreamAudio
    {
        NotSet,
        Hdmi,
        Dante,
        Analog,
        Stream
    }
}
