/// <summary>
/// Commands of the monitor port (SessionListener / ClientSession).
/// </summary>
public static class SimpleEurekaProtocol
{
    /// <summary>
    /// These values are the command text clients send; changing one changes the protocol.
    /// </summary>
    public const string CLIENT_COMMAND_LOCKALL = "LOCKALL";
    public const string CLIENT_COMMAND_UNLOCKALL = "UNLOCKALL";
    public const string SERVER_COMMAND_FORCERELEASE = "FORCERELEASE";
}
