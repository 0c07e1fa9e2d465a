// Stand-in for the game's Money (host program, not rebuilt): formats an amount of cents as an exact
// dollar string such as "$1,234.05".
using System.Globalization;

public static class Money
{
    public static string Exact(long cents)
    {
        string sign = cents < 0 ? "-" : "";
        ulong magnitude = cents < 0 ? (ulong)(-(cents + 1)) + 1 : (ulong)cents;
        return sign + Exact(magnitude);
    }

    public static string Exact(ulong cents)
    {
        return "$" + (cents / 100).ToString("N0", CultureInfo.InvariantCulture) + "." + (cents % 100).ToString("00", CultureInfo.InvariantCulture);
    }
}
