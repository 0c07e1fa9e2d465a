// Stand-in for the Input System's Key enum (host package, not rebuilt): keyboard keys by name, as a
// BepInEx ConfigEntry<Key> parses them ("F7", "None").
namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None,
        Escape,
        F7
    }
}
