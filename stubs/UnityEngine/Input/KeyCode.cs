// Stand-in for UnityEngine's legacy KeyCode (host engine, not rebuilt): named so the plug-in's using alias
// resolves; no key name is used.
namespace UnityEngine
{
    public enum KeyCode
    {
    }
}
