using CheckPrinterPro.Core.Models;

namespace CheckPrinterPro.Core.Micr;

/// <summary>
/// Turns MICR data into the text drawn with the MICR font.
/// </summary>
public interface IMicrEncoder
{
    string Encode(MicrData data);
}
