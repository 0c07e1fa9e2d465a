// Stand-in for the game's IdBadge (host program, not rebuilt): a crew member's id badge, an item that
// names its owner.
public class IdBadge : HeldItem
{
}
