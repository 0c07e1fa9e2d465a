// Stands in for the optional Separate Wallets plug-in (a peer plug-in, not rebuilt): the static
// members Endless Containment binds by name (Compatibility.PersonalWallets, ToolFundingAvailable,
// RunToolPurchase and Wire.HostSupportsWallets) over a small wallet per player; while the host runs
// wallets, the money the game reports to the local player is that player's wallet. The buyer is the
// player whose message the server is handling. A purchase the buyer's wallet covers is paid and checked
// out at once; otherwise a funding request opens, and once other players' contributions cover the price
// the purchase is replayed. The price is the game's for the key's tier. The wallets' cents are put into
// the crew's money for the game's purchase, which takes them there, so the crew's own money is left as it
// was; when the game takes none, the payers get them back.
using System;
using System.Collections.Generic;
using Mirror;

namespace SeparateWallets
{
    public static class Wire
    {
        private static bool hostSupportsWallets;

        // The host announces whether it runs personal wallets; while it does, the game's local money is the
        // local player's wallet.
        public static bool HostSupportsWallets
        {
            get => hostSupportsWallets;
            set
            {
                hostSupportsWallets = value;
                IncrementalTools.LocalWallet = value ? () => Wallets.Balance(Player.Local.playerController.steamId) : (Func<long>)null;
            }
        }
    }

    public static class Compatibility
    {
        public static bool PersonalWallets => Wire.HostSupportsWallets;

        public static bool ToolFundingAvailable => PersonalWallets && Wallets.FundingEnabled;

        // Returns true when a funding request was opened instead of buying now.
        public static bool RunToolPurchase(string key, string itemName, Action<Action> replay, Action checkout)
        {
            IncrementalTools tools = IncrementalTools.Instance;
            int tier = tools != null && tools.List != null ? tools.List.IndexOf(key) : -1;
            long price = tier >= 0 ? tools.PriceOf(tier) : 0L;
            if (Wallets.Pay(Wallets.Buyer, price))
            {
                if (!Wallets.Checkout(price, checkout)) Wallets.Deposit(Wallets.Buyer, price);
                return false;
            }
            if (!ToolFundingAvailable)
            {
                return false;
            }
            Wallets.Request request = new Wallets.Request { Price = price, Replay = replay, Checkout = checkout };
            request.Fund(Wallets.Buyer, Wallets.Take(Wallets.Buyer, price));
            Wallets.Requests.Add(request);
            return true;
        }
    }

    public static class Wallets
    {
        public sealed class Request
        {
            public long Price;
            public long Funded;
            public Action<Action> Replay;
            public Action Checkout;
            private readonly List<KeyValuePair<ulong, long>> paid = new List<KeyValuePair<ulong, long>>();

            internal void Fund(ulong player, long cents)
            {
                Funded += cents;
                paid.Add(new KeyValuePair<ulong, long>(player, cents));
            }

            internal void Refund()
            {
                foreach (KeyValuePair<ulong, long> payer in paid) Deposit(payer.Key, payer.Value);
            }
        }

        private static readonly Dictionary<ulong, long> balances = new Dictionary<ulong, long>();

        public static readonly List<Request> Requests = new List<Request>();

        public static bool FundingEnabled = true;

        // The player whose purchase is being handled: the player of the connection whose message the server handles.
        public static ulong Buyer => NetworkServer.handlingConnection.identity.GetComponent<PlayerController>().steamId;

        public static long Balance(ulong player) => balances.TryGetValue(player, out long cents) ? cents : 0L;

        public static void Deposit(ulong player, long cents)
        {
            balances[player] = Balance(player) + cents;
        }

        public static bool Pay(ulong player, long cents)
        {
            if (cents < 0L || Balance(player) < cents) return false;
            balances[player] = Balance(player) - cents;
            return true;
        }

        // Takes what the wallet holds, up to cents.
        internal static long Take(ulong player, long cents)
        {
            long taken = Math.Min(Math.Max(Balance(player), 0L), Math.Max(cents, 0L));
            balances[player] = Balance(player) - taken;
            return taken;
        }

        // Pays into an open request; the request that becomes fully funded is replayed and closed.
        public static bool Contribute(Request request, ulong player, long cents)
        {
            long part = Math.Min(cents, request.Price - request.Funded);
            if (!Requests.Contains(request) || !Pay(player, part)) return false;
            request.Fund(player, part);
            if (request.Funded >= request.Price)
            {
                Requests.Remove(request);
                bool taken = false;
                request.Replay(() => taken = Checkout(request.Price, request.Checkout));
                if (!taken) request.Refund();
            }
            return true;
        }

        // The paid cents go to the crew's money for the game's purchase, and out again if it did not take them.
        internal static bool Checkout(long price, Action checkout)
        {
            IncrementalTools.CrewMoney += price;
            long funded = IncrementalTools.CrewMoney;
            checkout();
            if (IncrementalTools.CrewMoney != funded) return true;
            IncrementalTools.CrewMoney -= price;
            return false;
        }

        public static void Reset()
        {
            balances.Clear();
            Requests.Clear();
            FundingEnabled = true;
            Wire.HostSupportsWallets = false;
        }
    }
}
