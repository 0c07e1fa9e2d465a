// Stand-in for the Input System's UI input module (host package, not rebuilt): named so the namespace exists.
namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : MonoBehaviour
    {
    }
}
