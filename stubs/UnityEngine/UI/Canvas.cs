// Stand-in for UnityEngine's Canvas and CanvasRenderer (host engine, not rebuilt): plain UI containers,
// nothing is drawn.
namespace UnityEngine
{
    public sealed class Canvas : Behaviour
    {
    }

    public sealed class CanvasRenderer : Component
    {
    }
}
