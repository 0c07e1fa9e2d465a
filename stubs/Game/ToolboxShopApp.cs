// Stand-in for the game's ToolboxShopApp (host program, not rebuilt): the toolbox shop app: a checkout orders toolbox items for delivery.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mirror;

public class ToolboxShopApp : ComputerApp
{
    public readonly List<string> basket = new List<string>();
    public int basketCents;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UserCode_CmdStartCheckout__Boolean__NetworkConnectionToClient(bool rush, NetworkConnectionToClient sender)
    {
        Checkout(basket, ref basketCents, rush, ShopDelivery.Kind.Tool);
    }
}
