// Stand-in for the game's Wardrobe (host program, not rebuilt): the locker in the quarters where a
// player browses owned coats on a preview outfit and equips one.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Wardrobe : MonoBehaviour
{
    [SerializeField] private Renderer outfitRenderer;
    [SerializeField] private int _previewCoatIndex;

    public Renderer OutfitRenderer { get => outfitRenderer; set => outfitRenderer = value; }
    public Color PreviewColor { get; private set; } = Color.white;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyPreviewVisual()
    {
        CoatWardrobeManager manager = CoatWardrobeManager.instance;
        CoatCatalogEntry entry = manager != null && manager.Catalog != null ? manager.Catalog.Get(_previewCoatIndex) : null;
        PreviewColor = entry != null ? entry.color : Color.white;
        if (outfitRenderer == null)
            return;
        var block = new MaterialPropertyBlock();
        outfitRenderer.GetPropertyBlock(block);
        block.SetColor("_CoatColor", PreviewColor);
        outfitRenderer.SetPropertyBlock(block);
    }
}
