// Stand-in for the game's UpgradeTerminal (host program, not rebuilt): the station where the crew opens
// the upgrade panel to buy tools and role upgrades.
public class UpgradeTerminal : InteractionStation
{
}
