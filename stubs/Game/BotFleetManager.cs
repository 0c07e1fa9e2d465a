// Stand-in for the game's BotFleetManager (host program, not rebuilt): the workbot fleet's landing pads,
// each bought through its garage terminal.
using System;
using UnityEngine;

public class BotFleetManager : MonoBehaviour
{
    [Serializable]
    public class Pad
    {
        public GarageTerminal terminal;
    }

    [SerializeField] private Pad[] pads = Array.Empty<Pad>();
}
