/*
 * Derives one egg's layout from the run seed and egg number, so peers sharing a seed roll
 * identical values for the same egg.
 */
namespace EndlessContainment;

internal struct Layout {
    internal int SizeIndex, LookIndex;
    internal float Core, PlatingStart, MembraneStart, InnerTissueStart, Richness;

    internal static Layout Roll(int seed, int number, int templates) {
        // Values are drawn in a fixed order, so reordering these calls changes every layout rolled
        // from an existing seed.
        var rng = new LayoutRandom(seed, number);
        var layout = new Layout {
            SizeIndex = rng.Index(templates), LookIndex = rng.Index(templates),
            Core = rng.Between(0.1f, 0.2f),
            PlatingStart = rng.Between(0.3f, 0.53f)
        };
        // Layer starts stack on one another: with plating at 0.4, membrane lands in 0.475–0.52 and
        // inner tissue a further 0.065–0.1 beyond it, so the layers stay in order.
        layout.MembraneStart = layout.PlatingStart + rng.Between(0.075f, 0.12f);
        layout.InnerTissueStart = layout.MembraneStart + rng.Between(0.065f, 0.1f);
        layout.Richness = rng.Between(0.8f, 1.25f);
        return layout;
    }
}
