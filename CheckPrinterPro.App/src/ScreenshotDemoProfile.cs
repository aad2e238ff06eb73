using CheckPrinterPro.Core.Profiles;

namespace CheckPrinterPro.App;

/// <summary>
/// A clearly fictional bank profile for screenshots; checks printed from it are SAMPLE / VOID.
/// </summary>
public static class ScreenshotDemoProfile
{
    /// <summary>
    /// Fixed so the demo profile is created once and its checks are recognised as samples.
    /// </summary>
    public static Guid Id { get; } = new("5c4e0d3a-9f2b-4c61-8a7e-2d1b6f0e9a11");

    /// <summary>
    /// The routing number passes the ABA checksum only because BankProfile.Validate requires it; it
    /// names no real bank.
    /// </summary>
    public static BankProfile Create() => new()
    {
        Id = Id,
        DisplayName = "Screenshot demo (fictional)",
        HolderName = "Jordan Sample",
        AddressLine1 = "100 Example Avenue",
        CityStateZip = "Sampletown, ST 00000",
        BankName = "Fictional Demo Bank",
        BankAddressLine1 = "1 Placeholder Plaza",
        RoutingNumber = "123456780",
        AccountNumber = "000123456789",
        NextCheckNumber = 1001
    };
}
