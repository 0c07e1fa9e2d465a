// Stand-in for the game's UpgradeTerminal (host program, not rebuilt): the station where the crew opens
// the upgrade panel to buy tools and role upgrades; entering it opens the panel for the local player, and
// leaving closes it.
public class UpgradeTerminal : InteractionStation
{
    protected override void OnEntered(Player player)
    {
        if (player == Player.Local)
            GetComponentInChildren<UpgradePanel>().Open();
    }

    protected override void OnLeft(Player player)
    {
        if (player == Player.Local)
            GetComponentInChildren<UpgradePanel>().Close();
    }
}
