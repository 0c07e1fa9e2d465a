// Stand-in for the game's ToolSafetyNet (host program, not rebuilt): catches tools that fall out of the
// lab and puts them back on the floor by the mat.
using Mirror;
using UnityEngine;

public class ToolSafetyNet : MonoBehaviour
{
    [SerializeField] private float killHeight = -30f;
    [SerializeField] private Transform returnPoint;

    private void Update()
    {
        if (!NetworkServer.active || returnPoint == null)
            return;
        foreach (HeldItem item in Object.FindObjectsByType<HeldItem>(FindObjectsSortMode.None))
            if (item != null && item.LiesLoose && item.transform.position.y < killHeight)
                item.transform.position = returnPoint.position;
    }
}
