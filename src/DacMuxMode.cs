namespace BrivoLin
{
    /// <summary>
    /// The audio DAC source, as the unit sends it under AUDIO.DAC_MUX.
    /// </summary>
    public enum DacMuxMode
    {
        NotSet,
        Hdmi,
        Analog,
        Dante
    }
}
