namespace BrivoLin
{
    /// <summary>
    /// How the unit gets its address, as it sends it under IP.MODE.
    /// </summary>
    public enum DhcpModes
    {
        Dhcp,
        Static
    }
}
