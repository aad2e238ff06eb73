using System.Drawing;

namespace CheckPrinterPro.Printing.Fonts;

/// <summary>
/// Creates the font the MICR line is drawn with; the caller disposes it.
/// </summary>
public interface IMicrFontProvider
{
    Font CreateFont(float sizeInPoints);
}
