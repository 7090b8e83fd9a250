namespace BrivoLin
{
    /// <summary>
    /// The USB role, as the unit sends it under USB.MODE.
    /// </summary>
    public enum UsbMode
    {
        Auto,
        Host,
        Device
    }
}
