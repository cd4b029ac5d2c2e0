/*
 * Holds one decoded player animation: its owner, action and speed multiplier.
 */
namespace ULTRAKILL.Bloodlink.Networking;

public sealed class PlayerAnimationEvent
{
    public uint OwnerPlayerId;
    public PlayerAnimationAction Action;
    public float Speed;
}
