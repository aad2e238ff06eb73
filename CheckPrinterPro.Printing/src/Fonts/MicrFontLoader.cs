using System.Drawing;
using System.Drawing.Text;
using System.Reflection;
using System.Runtime.InteropServices;

namespace CheckPrinterPro.Printing.Fonts;

/// <summary>
/// Loads the embedded MICR font into a private collection; the font memory must stay allocated
/// until disposal because the collection reads from it. Fonts are made from the installed family
/// of the same name when there is one.
/// </summary>
public sealed class MicrFontLoader : IMicrFontProvider, IDisposable
{
    public const string ExpectedFamilyName = "MICR Encoding";
    private const string ResourceName = "CheckPrinterPro.Printing.Assets.micrenc.ttf";

    private readonly PrivateFontCollection _fonts = new();
    private IntPtr _fontMemory;
    private bool _disposed;

    public MicrFontLoader()
    {
        using Stream? stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException($"Embedded MICR font '{ResourceName}' was not found.");
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        byte[] data = buffer.ToArray();
        // The bytes are copied to unmanaged memory that this object owns and frees in Dispose.
        _fontMemory = Marshal.AllocCoTaskMem(data.Length);
        Marshal.Copy(data, 0, _fontMemory, data.Length);
        _fonts.AddMemoryFont(_fontMemory, data.Length);
        // Exactly one family with this exact name must load, so every later Families[0] refers to
        // the MICR font.
        if (_fonts.Families.Length != 1 || !string.Equals(_fonts.Families[0].Name, ExpectedFamilyName, StringComparison.Ordinal))
        {
            throw new InvalidOperationException($"Expected MICR font family '{ExpectedFamilyName}' was not loaded.");
        }
    }

    public string FamilyName
    {
        get
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return _fonts.Families[0].Name;
        }
    }

    /// <summary>
    /// Prefers an installed "MICR Encoding" family, because a private family draws blank under
    /// Mono's libgdiplus; otherwise uses the embedded one.
    /// </summary>
    public Font CreateFont(float sizeInPoints)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return new Font(InstalledFamily() ?? _fonts.Families[0], sizeInPoints, FontStyle.Regular, GraphicsUnit.Point);
    }

    /// <summary>
    /// Windows throws for a family that is not installed, while Mono substitutes another family.
    /// </summary>
    private static FontFamily? InstalledFamily()
    {
        try
        {
            var family = new FontFamily(ExpectedFamilyName);
            if (string.Equals(family.Name, ExpectedFamilyName, StringComparison.Ordinal))
            {
                return family;
            }

            family.Dispose();
            return null;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The collection is disposed before its backing memory is freed, so it never holds a
        // pointer to released memory.
        _fonts.Dispose();
        if (_fontMemory != IntPtr.Zero)
        {
            Marshal.FreeCoTaskMem(_fontMemory);
            _fontMemory = IntPtr.Zero;
        }

        _disposed = true;
        GC.SuppressFinalize(this);
    }
}
