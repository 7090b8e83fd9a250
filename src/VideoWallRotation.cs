namespace BrivoLin
{
    /// <summary>
    /// The tile rotation in degrees, as the unit sends it under VW.ROTATE.
    /// </summary>
    public enum VideoWallRotation
    {
        None = 0,
        Rotate90 = 90,
        Rotate180 = 180,
        Rotate270 = 270
    }
}
