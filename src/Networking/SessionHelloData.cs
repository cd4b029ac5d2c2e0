/*
 * Holds the player name and session token from a session hello. Both properties are set only
 * through the internal constructor.
 */
namespace ULTRAKILL.Bloodlink.Networking;

public sealed class SessionHelloData
{
    public string PlayerName { get; private set; }
    public string SessionToken { get; private set; }

    internal SessionHelloData(string playerName, string sessionToken)
    {
        PlayerName = playerName;
        SessionToken = sessionToken;
    }
}
