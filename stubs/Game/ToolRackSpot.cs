// Stand-in for the game's ToolRackSpot (host program, not rebuilt): a wall rack for tools; every rack's
// cargo bed is listed in one static list.
using System.Collections.Generic;
using UnityEngine;

public class ToolRackSpot : MonoBehaviour
{
    private static readonly List<CartCargoBed> s_racks = new List<CartCargoBed>();

    [SerializeField] private CartCargoBed bed;

    private void OnEnable()
    {
        if (bed == null)
            bed = GetComponent<CartCargoBed>();
        if (bed != null && !s_racks.Contains(bed))
            s_racks.Add(bed);
    }

    private void OnDisable()
    {
        s_racks.Remove(bed);
    }
}
