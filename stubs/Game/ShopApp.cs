// Stand-in for the game's ShopApp (host program, not rebuilt): the lab shop app: a checkout sends the basket to the delivery queue.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mirror;

public class ShopApp : ComputerApp
{
    public readonly List<string> basket = new List<string>();
    public int basketCents;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UserCode_CmdStartCheckout__Boolean__NetworkConnectionToClient(bool rush, NetworkConnectionToClient sender)
    {
        Checkout(basket, ref basketCents, rush, ShopDelivery.Kind.Item);
    }
}
