namespace CheckPrinterPro.App;

/// <summary>
/// The start-up defaults that .NET 6+ Windows Forms generates; written by hand for .NET Framework 4.8.
/// </summary>
internal static class ApplicationConfiguration
{
    /// <summary>
    /// Turns on visual styles and GDI+ text rendering off for new controls; call before any form is created.
    /// </summary>
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
