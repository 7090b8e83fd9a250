namespace BrivoLin
{
    /// <summary>
    /// How the stream is sent, as the unit sends it under STREAM.MODE.
    /// </summary>
    public enum StreamMode
    {
        NotSet,
        Multicast,
        Unicast
    }
}
