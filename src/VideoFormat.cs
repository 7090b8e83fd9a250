namespace BrivoLin
{
    /// <summary>
    /// The video colour format, as the unit sends it under VIDEO.FORMAT.
    /// </summary>
    public enum VideoFormat
    {
        NotSet,
        Auto,
        Rgb,
        Yuv444,
        Yuv422
    }
}
