/// <summary>
/// Supported commerce/fulfillment providers and their security requirements.
/// </summary>
public static class CommerceProviders
{
    public const string Digistore24 = "Digistore24";
    public const string FastSpring = "FastSpring";
    public const string PayPalIpn = "PayPalIpn";
    public const string ClickBank = "ClickBank";

    /// <summary>
    /// Digistore24, FastSpring and ClickBank need a shared secret and PayPalIpn does not. Matching
    /// is ordinal and case-insensitive, so "fastspring" counts, while null or unknown names return
    /// false.
    /// </summary>
    public static bool RequiresSharedSecret(string provider)
    {
        return string.Equals(provider, Digistore24, System.StringComparison.OrdinalIgnoreCase) ||
               string.Equals(provider, FastSpring, System.StringComparison.OrdinalIgnoreCase) ||
               string.Equals(provider, ClickBank, System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A provider is supported if it needs a shared secret or is PayPalIpn, so adding a name to
    /// RequiresSharedSecret also makes it supported.
    /// </summary>
    public static bool IsSupported(string provider)
    {
        return RequiresSharedSecret(provider) ||
               string.Equals(provider, PayPalIpn, System.StringComparison.OrdinalIgnoreCase);
    }
}
