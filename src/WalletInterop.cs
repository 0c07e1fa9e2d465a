/*
 * Routes a tool purchase either to the optional wallet add-on or straight to the given checkout
 * callback. The add-on's members are resolved lazily on first use and the results are cached.
 * PersonalWallets, ToolFundingAvailable and CanCarryFinish read those cached bindings, and
 * Checkout combines them to pick the path.
 */
using System;
using HarmonyLib;

namespace EndlessContainment
{
    // Separate Wallets owns every rule for how much currency a client may spend.
    // Endless Containment only asks to run a tool and never needs to know those
    // rules. When that mod is absent the tool buys normally and everyone spends
    // the one company wallet, exactly as before.
    //
    // Members are bound by name at runtime so this mod builds and loads without
    // the other mod installed.
    internal static class WalletInterop
    {
        /// <summary>
        /// Lazy resolves once on first use and caches the result, including null when the add-on is
        /// absent, so the lookup by name is never repeated.
        /// </summary>
        private static readonly Lazy<Type> Api = new Lazy<Type>(() =>
            AccessTools.TypeByName("SeparateWallets.Compatibility"));

        /// <summary>
        /// Without the Compatibility type this reads the Wire type's HostSupportsWallets getter
        /// instead. A missing type or property yields a null delegate rather than an exception.
        /// </summary>
        private static readonly Lazy<Func<bool>> ReadPersonalWallets = new Lazy<Func<bool>>(() =>
            Api.Value is null
                ? BindGetter(AccessTools.TypeByName("SeparateWallets.Wire"), "HostSupportsWallets")
                : BindGetter(Api.Value, "PersonalWallets"));

        private static readonly Lazy<Func<bool>> ReadFundingAvailable =
            new Lazy<Func<bool>>(() => BindGetter(Api.Value, "ToolFundingAvailable"));

        private static readonly Lazy<Func<string, string, Action<Action>, Action, bool>> RunPurchase =
            new Lazy<Func<string, string, Action<Action>, Action, bool>>(() =>
            {
                // Only an overload with exactly these four parameter types binds. Any other
                // signature leaves the delegate null, so purchases take the direct path.
                System.Reflection.MethodInfo method = Api.Value is null ? null : AccessTools.Method(
                    Api.Value, "RunToolPurchase", new[] { typeof(string), typeof(string), typeof(Action<Action>), typeof(Action) });

                return method is null ? null
                    : (Func<string, string, Action<Action>, Action, bool>)Delegate.CreateDelegate(
                        typeof(Func<string, string, Action<Action>, Action, bool>), method);
            });

        /// <summary>
        /// A null delegate compares unequal to true, so without a bound getter both flags read
        /// false.
        /// </summary>
        internal static bool PersonalWallets => ReadPersonalWallets.Value?.Invoke() == true;

        internal static bool ToolFundingAvailable => ReadFundingAvailable.Value?.Invoke() == true;

        internal static bool CanCarryFinish => RunPurchase.Value != null;

        /// <summary>
        /// Only the delegated path returns the add-on's answer. The direct path runs checkout
        /// synchronously and returns false, so false does not mean the purchase was skipped.
        /// </summary>
        internal static bool Checkout(string key, string itemName, Action<Action> replay, Action checkout)
        {
            Func<string, string, Action<Action>, Action, bool> run = RunPurchase.Value;
            if (run != null && PersonalWallets)
            {
                return run(key, itemName, replay, checkout);
            }

            checkout();

            return false;
        }

        private static Func<bool> BindGetter(Type type, string name)
        {
            // A null type short-circuits to null, which ReadFundingAvailable relies on when Api is
            // unresolved.
            System.Reflection.MethodInfo method = type is null ? null : AccessTools.PropertyGetter(type, name);

            return method is null ? null : (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), method);
        }
    }
}
