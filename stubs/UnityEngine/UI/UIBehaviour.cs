// Stand-in for UnityEngine.EventSystems' UIBehaviour (host UI package, not rebuilt): base of the UI components.
namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
    }
}
