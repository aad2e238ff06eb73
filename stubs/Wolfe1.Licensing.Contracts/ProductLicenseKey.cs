// Stand-in for the maker's shared licensing contracts package (Wolfe1.Licensing.Contracts), which
// can't be had: a product-prefixed key of three groups of four characters, such as CPRO-ABCD-EFGH-JKLM.
using System.Security.Cryptography;
using System.Text;

namespace Wolfe1.Licensing.Contracts;

/// <summary>
/// A normalized product licence key: the product prefix and three dash-separated groups of four
/// characters from an alphabet without 0, 1, I and O.
/// </summary>
public readonly record struct ProductLicenseKey(string Value)
{
    private const string KeyAlphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";
    private const int GroupCount = 3, GroupLength = 4;

    /// <summary>
    /// Uppercases and drops spaces and dashes, then regroups the characters after the prefix in
    /// fours; input without the prefix is only uppercased and stripped.
    /// </summary>
    public static string Normalize(string input, string productPrefix)
    {
        var compact = new string((input ?? "").Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
        var prefix = productPrefix.ToUpperInvariant();
        if (!compact.StartsWith(prefix, StringComparison.Ordinal)) return compact;
        var builder = new StringBuilder(prefix);
        for (var index = prefix.Length; index < compact.Length; index += GroupLength)
            builder.Append('-').Append(compact.Substring(index, Math.Min(GroupLength, compact.Length - index)));
        return builder.ToString();
    }

    public static bool TryParse(string input, string productPrefix, out ProductLicenseKey key)
    {
        var normalized = Normalize(input, productPrefix);
        var groups = normalized.Split('-');
        if (groups.Length == GroupCount + 1
            && groups[0] == productPrefix.ToUpperInvariant()
            && groups.Skip(1).All(group => group.Length == GroupLength && group.All(character => KeyAlphabet.IndexOf(character) >= 0)))
        {
            key = new ProductLicenseKey(normalized);
            return true;
        }

        key = default;
        return false;
    }

    public static ProductLicenseKey Create(string productPrefix)
    {
        var bytes = new byte[GroupCount * GroupLength];
        using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
        var characters = bytes.Select(value => KeyAlphabet[value % KeyAlphabet.Length]).ToArray();
        var groups = Enumerable.Range(0, GroupCount).Select(group => new string(characters, group * GroupLength, GroupLength));
        return new ProductLicenseKey(productPrefix.ToUpperInvariant() + "-" + string.Join("-", groups));
    }
}
