// Stand-in for the game's QuartersRoom (host program, not rebuilt): one player's quarters, by player
// index, with its spawn point and the box it covers.
using System.Collections.Generic;
using UnityEngine;

public class QuartersRoom : MonoBehaviour
{
    private static readonly List<QuartersRoom> s_rooms = new List<QuartersRoom>();

    [SerializeField] private int index;
    [SerializeField] private Transform spawnPoint;
    [SerializeField] private Vector3 size = new Vector3(4f, 3f, 4f);

    public int Index { get => index; set => index = value; }
    public Transform SpawnPoint { get => spawnPoint; set => spawnPoint = value; }
    public Bounds Area => new Bounds(transform.position + Vector3.up * (size.y * 0.5f), size);

    private void OnEnable() { s_rooms.Add(this); }
    private void OnDisable() { s_rooms.Remove(this); }

    public static QuartersRoom Get(int index)
    {
        foreach (QuartersRoom room in s_rooms)
            if (room != null && room.index == index)
                return room;
        return null;
    }

    public static bool IsInAnyQuarters(Vector3 point)
    {
        foreach (QuartersRoom room in s_rooms)
            if (room != null && room.Area.Contains(point))
                return true;
        return false;
    }
}
