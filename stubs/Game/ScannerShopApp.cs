// Stand-in for the game's ScannerShopApp (host program, not rebuilt): the scanner shop app: a checkout orders scanner gear for delivery.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mirror;

public class ScannerShopApp : ComputerApp
{
    public readonly List<string> basket = new List<string>();
    public int basketCents;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UserCode_CmdStartCheckout__Boolean__NetworkConnectionToClient(bool rush, NetworkConnectionToClient sender)
    {
        Checkout(basket, ref basketCents, rush, ShopDelivery.Kind.Item);
    }
}
