// Stand-in for the game's EggMembrane (host program, not rebuilt): the thin skin generated just
// inside the egg's terrain, sized from the egg mesh.
using System.Runtime.CompilerServices;
using UnityEngine;

public class EggMembrane : MonoBehaviour
{
    [SerializeField] private float _inset = 0.05f;
    [SerializeField] private GameObject membrane;

    public GameObject Membrane => membrane;
    public float GeneratedRadius { get; private set; }
    public float GeneratedHeight { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Generate(EggMeshGenerator eggMesh, float surfacePadding, float terrainThickness)
    {
        if (eggMesh == null) return;
        float shrink = terrainThickness + _inset + surfacePadding;
        GeneratedRadius = Mathf.Max(0f, eggMesh.Radius - shrink);
        GeneratedHeight = Mathf.Max(0f, eggMesh.Height - shrink);
        if (membrane == null)
        {
            membrane = new GameObject("Membrane");
            membrane.transform.SetParent(transform, false);
            membrane.AddComponent<MeshFilter>();
            membrane.AddComponent<MeshRenderer>();
        }
        membrane.transform.localScale = new Vector3(GeneratedRadius, GeneratedHeight, GeneratedRadius);
    }
}
