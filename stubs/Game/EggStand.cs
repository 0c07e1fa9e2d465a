// Stand-in for the game's EggStand (host program, not rebuilt): the stand the story egg sits on;
// creatures hatched from the egg walk down it.
using UnityEngine;

public class EggStand : MonoBehaviour
{
    [SerializeField] private float radius = 1.5f;
    [SerializeField] private float topY = 1f;
    [SerializeField] private float bottomY;

    public Vector3 Axis => transform.position;
    public float Radius => radius;
    public float TopY => transform.position.y + topY;
    public float BottomY => transform.position.y + bottomY;
}
