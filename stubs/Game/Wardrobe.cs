// Stand-in for the game's Wardrobe (host program, not rebuilt): the locker in the quarters where a
// player steps through the coats they own on a preview outfit and puts on the one shown.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Wardrobe : Interactable
{
    [SerializeField] private Renderer outfitRenderer;
    [SerializeField] private int _previewCoatIndex;

    public Renderer OutfitRenderer { get => outfitRenderer; set => outfitRenderer = value; }

    // Each use shows the next coat in the catalog that the player owns, and puts it on.
    public override void Interact(PlayerItemHolder holder)
    {
        CoatWardrobeManager manager = CoatWardrobeManager.instance;
        ulong steamId = holder.Player.playerController.steamId;
        int count = manager.Catalog.Count;
        for (int step = 1; step <= count; step++)
        {
            int coat = (_previewCoatIndex + step) % count;
            if (!manager.IsOwned(steamId, coat))
                continue;
            _previewCoatIndex = coat;
            break;
        }
        ApplyPreviewVisual();
        manager.ServerEquip(steamId, _previewCoatIndex);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyPreviewVisual()
    {
        if (outfitRenderer != null)
            CoatWardrobeManager.Tint(outfitRenderer, _previewCoatIndex);
    }
}
