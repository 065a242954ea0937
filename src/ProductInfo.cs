namespace IxvoTo.Core;

/// <summary>Product identity — JalsafenLink Valve King Trial.</summary>
public static class ProductInfo
{
    /// <summary>Product name shown in title bar and help.</summary>
    public const string ProductName = "JalsafenLink Valve King Trial";

    /// <summary>Author credit.</summary>
    public const string Author = "J. Tortarix";

    /// <summary>Studio / contact email.</summary>
    public const string Email = "contact@studio.example";

    /// <summary>Studio / brand line.</summary>
    public const string Company = "Tortarix Studios";

    /// <summary>Copyright notice.</summary>
    public const string Copyright = "Copyright © J. Tortarix. All rights reserved.";

    /// <summary>One-line contact for Help / About.</summary>
    public const string ContactLine = "J. Tortarix · contact@studio.example";

    /// <summary>Full trademark / topology disclaimer for Help & About.</summary>
    public const string TrademarkDisclaimer =
        "Amp packages are original topology-class models for listening, based on public datasheets and published circuit character. " +
        "Not affiliated with, endorsed by, or clones of any named manufacturer or commercial chassis. " +
        "Valve type names (e.g. EL34, KT88, 300B) are industry-standard designations. " +
        "Comparative “sounds close to” language describes topology family only.";

    /// <summary>Short disclaimer line for status / footer.</summary>
    public const string TrademarkDisclaimerShort =
        "Amp packages = topology class only · not manufacturer products or clones · not affiliated";

    /// <summary>Short banner string for status / branding.</summary>
    public static string Banner => $"{ProductName} · {Author} · {Email}";

    /// <summary>Copyright holder line.</summary>
    public static string CreditLine => $"© {Author} · {Email}";
}
