/*
 * Two immutable data holders: a location names a secret bonus by scene name, object path,
 * component index and secret number, and a pickup request pairs such a location with a sequence
 * number.
 */
namespace ULTRAKILL.Bloodlink.Networking;

public sealed class SecretBonusLocation
{
    public string SceneName { get; }
    public string ObjectPath { get; }
    public byte ComponentIndex { get; }
    public int SecretNumber { get; }

    public SecretBonusLocation(string sceneName, string objectPath, byte componentIndex, int secretNumber)
    {
        SceneName = sceneName;
        ObjectPath = objectPath;
        ComponentIndex = componentIndex;
        SecretNumber = secretNumber;
    }
}

public sealed class SecretBonusPickupRequest
{
    public uint Sequence { get; }
    public SecretBonusLocation Location { get; }

    /// <summary>
    /// Internal, so requests can only be built inside this assembly, while callers elsewhere can
    /// still read them.
    /// </summary>
    internal SecretBonusPickupRequest(uint sequence, SecretBonusLocation location)
    {
        Sequence = sequence;
        Location = location;
    }
}
