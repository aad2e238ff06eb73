/*
 * Loads the embedded application icon, or returns null when that resource is absent.
 */
using System.Drawing;
using System.Reflection;

namespace CheckPrinterPro.App;

internal static class ApplicationIconProvider
{
    private const string ResourceName = "CheckPrinterPro.App.CheckPrinterPro.ico";
    public static Icon? Load()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName);
        if (stream is null) return null;
        using var loaded = new Icon(stream);
        // The icon is cloned so the result outlives the disposed stream and source icon. Callers
        // own the clone.
        return (Icon)loaded.Clone();
    }
}
