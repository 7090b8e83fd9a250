namespace BrivoLin
{
    /// <summary>
    /// The video output mode, as the unit sends it under VIDEO.OUTPUT; the driver sends it in upper case.
    /// </summary>
    public enum VideoOutput
    {
        NotSet,
        Normal,
        Off,
        Standby,
        Logo
    }
}
