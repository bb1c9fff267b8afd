using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Velrivia.PilotLauncher;

/// <summary>
/// The chaos shop client. The server owns catalog, price and balance; this only carries its
/// answers.
/// </summary>
internal static class ChaosShop
{
    internal static Dictionary<string, object> Catalog(string token) { return Call("GET", "/chaos-shop", token, null); }

    internal static Dictionary<string, object> Buy(string token, string id)
    {
        return Call("POST", "/chaos-shop/purchases", token, new Dictionary<string, object> { { "id", id } });
    }

    // The balance as a whole number, or -1 when it is absent or not whole.
    internal static int BalanceOf(Dictionary<string, object> map)
    {
        object value;
        if (map == null || !map.TryGetValue("balance", out value) || value == null || value is string || value is bool) return -1;
        try
        {
            decimal number = Convert.ToDecimal(value, CultureInfo.InvariantCulture);
            return number == Decimal.Truncate(number) && number >= int.MinValue && number <= int.MaxValue ? (int)number : -1;
        }
        catch (Exception) { return -1; }
    }

    // A purchase changes the profile, so the cached profile head must be fetched anew.
    internal static void InvalidateHeadCache(string root)
    {
        if (String.IsNullOrEmpty(root)) return;
        try { string head = Policy.Child(root, "Data/head.json"); if (File.Exists(head)) File.Delete(head); }
        catch (Exception error) { LauncherLog.Line("head cache " + error.GetType().Name); }
    }

    private static Dictionary<string, object> Call(string method, string route, string token, object body)
    {
        int status;
        Dictionary<string, object> map = LauncherHttp.Json(method, route, token, body, "CHAOS_SHOP_HTTP", out status);
        if (status != 200) throw new IOException("CHAOS_SHOP_HTTP");
        return map;
    }
}
