namespace BrivoLin
{
    /// <summary>
    /// The HDCP version forced on the output, as the unit sends it under VIDEO.HDCP_FORCE_ON.
    /// </summary>
    public enum VideoHdcpForceOn
    {
        NotSet,
        Off,
        Hdcp14,
        Hdcp22
    }
}
