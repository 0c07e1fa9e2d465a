// Stand-in for the game's EggMeshGenerator (host program, not rebuilt): the egg's outer shape
// (radius, height, bottom, sharpness) and its generated surface mesh.
using UnityEngine;

public class EggMeshGenerator : MonoBehaviour
{
    [SerializeField] private float radius = 2f;
    [SerializeField] private float height = 2.6f;
    [SerializeField] private float bottomHeight;
    [SerializeField] private float sharpness = 1f;
    [SerializeField] private float shellThickness = 0.15f;
    [SerializeField] private int resolution = 32;
    private Mesh _mesh;

    public float Radius => radius;
    public float Height => height;
    public float ShellThickness => shellThickness;
    public int Resolution => resolution;

    // Works on an inactive, never-awoken generator: it only stores the shape and rebuilds the mesh.
    public void ApplyRecipeShape(float radius, float height, float bottomHeight, int resolution, float sharpness)
    {
        this.radius = radius;
        this.height = height;
        this.bottomHeight = bottomHeight;
        this.resolution = Mathf.Max(4, resolution);
        this.sharpness = sharpness;
        Generate();
    }

    // Point of the egg's surface (local space) for a direction on the unit sphere.
    public Vector3 GetOuterPoint(Vector3 sphereDir)
    {
        Vector3 d = sphereDir.sqrMagnitude > 0f ? sphereDir.normalized : Vector3.up;
        return new Vector3(d.x * radius, d.y * height, d.z * radius);
    }

    // The unit-sphere direction whose outer point lies along a local direction.
    public Vector3 SphereDirOf(Vector3 localDir)
    {
        Vector3 d = new Vector3(localDir.x / Mathf.Max(1e-4f, radius), localDir.y / Mathf.Max(1e-4f, height),
            localDir.z / Mathf.Max(1e-4f, radius));
        return d.sqrMagnitude > 0f ? d.normalized : Vector3.up;
    }

    // A UV sphere stretched to the egg's radius and height, its faces turned outward.
    public Mesh Generate()
    {
        if (_mesh == null) _mesh = new Mesh { name = "Egg" };
        int rings = resolution / 2, segments = resolution;
        var vertices = new Vector3[(rings + 1) * (segments + 1)];
        var triangles = new int[rings * segments * 6];
        int v = 0, t = 0;
        for (int r = 0; r <= rings; r++)
        {
            float phi = Mathf.PI * r / rings;
            for (int s = 0; s <= segments; s++)
            {
                float theta = 2f * Mathf.PI * s / segments;
                vertices[v++] = new Vector3(Mathf.Sin(phi) * Mathf.Cos(theta) * radius, Mathf.Cos(phi) * height,
                    Mathf.Sin(phi) * Mathf.Sin(theta) * radius);
            }
        }
        for (int r = 0; r < rings; r++)
            for (int s = 0; s < segments; s++)
            {
                int a = r * (segments + 1) + s, b = a + segments + 1;
                triangles[t++] = a; triangles[t++] = a + 1; triangles[t++] = b;
                triangles[t++] = a + 1; triangles[t++] = b + 1; triangles[t++] = b;
            }
        _mesh.Clear();
        _mesh.vertices = vertices;
        _mesh.triangles = triangles;
        return _mesh;
    }
}
