// Stand-in for the game's ItemRestSync (host program, not rebuilt): keeps the resting pose of loose
// items in step; its ServerItems are the items the server has spawned.
using System.Collections.Generic;
using Mirror;
using UnityEngine;

public class ItemRestSync : MonoBehaviour
{
    public static IEnumerable<HeldItem> ServerItems
    {
        get
        {
            if (!NetworkServer.active) yield break;
            foreach (NetworkIdentity identity in new List<NetworkIdentity>(NetworkServer.spawned.Values))
                if (identity != null && identity.TryGetComponent(out HeldItem item)) yield return item;
        }
    }
}
