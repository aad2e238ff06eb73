// Stand-in for the maker's licensing contracts package (Selnero1.Licensing.Contracts), which can't
// be had; only the type is used, as a field of the signed entitlement.
namespace Selnero1.Licensing.Contracts;

/// <summary>
/// The commercial kind of a licence.
/// </summary>
public enum LicenseKind
{
    Standard
}
