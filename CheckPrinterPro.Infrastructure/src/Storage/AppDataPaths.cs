/*
 * Gives every stored file a fixed name under one CheckPrinterPro folder in local application data.
 * Root is computed once, when the class is first used; every other path is rebuilt from it on each
 * access.
 */
namespace CheckPrinterPro.Infrastructure.Storage;

/// <summary>
/// The program's files under the user's local application data folder.
/// </summary>
public static class AppDataPaths
{
    /// <summary>
    /// SpecialFolderOption.Create asks for the local application data folder to be created if it is
    /// missing; the CheckPrinterPro subfolder is not created here.
    /// </summary>
    public static string Root { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "CheckPrinterPro");

    public static string BankProfiles => Path.Combine(Root, "bank-profiles.v1.json");
    public static string Settings => Path.Combine(Root, "settings.v1.json");
    public static string PrinterProfiles => Path.Combine(Root, "printer-profiles.v1.json");
    public static string PrintHistory => Path.Combine(Root, "print-history.v1.json");
    public static string Assets => Path.Combine(Root, "Assets");
    public static string Layouts => Path.Combine(Root, "Layouts");
    public static string Logs => Path.Combine(Root, "Logs");
    public static string LicenseCache => Path.Combine(Root, "license-cache.v1.json");
    public static string LicensePresentationState => Path.Combine(Root, "license-presentation.v1.json");
    public static string DeviceIdentity => Path.Combine(Root, "device-identity.v1.json");
}
