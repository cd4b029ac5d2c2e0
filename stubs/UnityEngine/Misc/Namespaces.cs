// Stand-in for the game engine: engine namespaces the plug-in imports without naming any of their types; each holds one real type name so the imports resolve.
namespace UnityEngine.Animations
{
    public sealed class ParentConstraint : Behaviour
    {
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequest
    {
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    public static class InputState
    {
    }
}

namespace UnityEngine.InputSystem.Users
{
    public struct InputUser
    {
    }
}
