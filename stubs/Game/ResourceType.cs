// Stand-in for the game's ResourceType (host program, not rebuilt): the kinds of material the egg
// yields; only the values the plug-in names.
public enum ResourceType
{
    None,
    Flesh,
    Metal,
    Meat,
    Food,
    Bone,
    Organ,
    Plastic,
    Geode,
    Crystal,
    copper,
    Tissue,
    Rock,
    EnergyComponent,
    Eggshell
}
