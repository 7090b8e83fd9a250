namespace BrivoLin
{
    /// <summary>
    /// How the picture fills the wall, as the unit sends it under VW.STRETCH.
    /// </summary>
    public enum VideoWallStretch
    {
        NotSet,
        Fit,
        Stretch
    }
}
