/*
 * Wraps a license key string and hands parsing, creation and normalization to ProductLicenseKey
 * with the fixed prefix CPRO; a successful parse copies the parsed value into a new key.
 */
using Wolfe1.Licensing.Contracts;

namespace CheckPrinterPro.Core.Licensing;

/// <summary>
/// Shared Wolfe1 product-license key value with product prefix CPRO.
/// </summary>
public readonly record struct LicenseKey(string Value)
{
    public const string Alphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";

    public static bool TryParse(string input, out LicenseKey key)
    {
        if (ProductLicenseKey.TryParse(input, "CPRO", out var productKey))
        {
            key = new LicenseKey(productKey.Value);
            return true;
        }

        // On failure the key is the default struct, whose Value is null.
        key = default;
        return false;
    }

    public static LicenseKey Create()
        => new(ProductLicenseKey.Create("CPRO").Value);

    public static string NormalizeForLookup(string input)
        => ProductLicenseKey.Normalize(input, "CPRO");

    public override string ToString() => Value;
}
