using System.Drawing;
using System.Windows.Forms;

namespace CheckPrinterPro.App;

/// <summary>
/// Shared form base for predictable DPI and accessibility behavior.
/// </summary>
public class CheckPrinterProForm : Form
{
    /// <summary>
    /// Uses DPI scaling with a fixed 9 pt Segoe UI font so layouts scale the same on every machine.
    /// </summary>
    public CheckPrinterProForm()
    {
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
    }
}
