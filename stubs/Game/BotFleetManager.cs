// Stand-in for the game's BotFleetManager (host program, not rebuilt): the workbot fleet's landing pads,
// each bought through its garage terminal, which this manager prices.
using System;
using UnityEngine;

public class BotFleetManager : MonoBehaviour
{
    [Serializable]
    public class Pad
    {
        public GarageTerminal terminal;
        public Transform spot;
    }

    [SerializeField] private Pad[] pads = Array.Empty<Pad>();
    [SerializeField] private int padPriceCents = 50000;

    public int PriceOf(GarageTerminal terminal)
    {
        return Array.Exists(pads, pad => pad != null && pad.terminal == terminal) ? padPriceCents : 0;
    }
}
