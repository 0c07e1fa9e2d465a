// Stand-in for the Input System's ReadOnlyArray (host package, not rebuilt): named so the namespace exists.
namespace UnityEngine.InputSystem.Utilities
{
    public struct ReadOnlyArray<TValue>
    {
    }
}
