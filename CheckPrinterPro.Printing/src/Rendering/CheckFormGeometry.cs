using CheckPrinterPro.Core.Geometry;
using CheckPrinterPro.Core.Layout;

namespace CheckPrinterPro.Printing.Rendering;

/// <summary>
/// Shared form geometry for check rendering.
/// </summary>
public static class CheckFormGeometry
{
    /// <summary>
    /// The height of one account-holder line.
    /// </summary>
    public const float AccountHolderLineHeight = 14f;

    /// <summary>
    /// The payee label sits in a 125-wide column that ends 5 units to the left of the payee field.
    /// </summary>
    private const float PayeeLabelWidth = 125f;

    /// <summary>
    /// The gap keeps the label text from touching the start of the payee field.
    /// </summary>
    private const float PayeeLabelGap = 5f;

    /// <summary>
    /// Geometry for the payee label to the left of the payee field.
    /// </summary>
    public static PhysicalRectangle PayeeLabelBounds(CheckLayout layout) => new(
        layout.Payee.Bounds.X - PayeeLabelWidth - PayeeLabelGap,
        layout.Payee.Bounds.Y,
        PayeeLabelWidth,
        layout.Payee.Bounds.Height);

    /// <summary>
    /// Geometry for up to five account-holder lines stacked within the payer block.
    /// </summary>
    public static IReadOnlyList<PhysicalRectangle> AccountHolderLineBounds(CheckLayout layout, int lineCount)
    {
        // At most five lines are allowed, one for each account-holder field the payer block can
        // hold. Zero gives an empty list.
        if (lineCount is < 0 or > 5)
            throw new ArgumentOutOfRangeException(nameof(lineCount));

        // The lines stack at fixed 14-unit steps with no check against the payer height, so line 4
        // starts 56 units below the top.
        return Enumerable.Range(0, lineCount)
            .Select(index => new PhysicalRectangle(
                layout.Payer.Bounds.X,
                layout.Payer.Bounds.Y + (index * AccountHolderLineHeight),
                layout.Payer.Bounds.Width,
                AccountHolderLineHeight))
            .ToArray();
    }

    /// <summary>
    /// Computes the bank header group, logo, bank-name, and address rectangles.
    /// </summary>
    /// <param name="layout">The check layout.</param>
    /// <param name="hasBankName">Whether a bank-name row is reserved.</param>
    /// <param name="hasLogo">Whether the bank name is placed below a logo.</param>
    public static BankHeaderGeometry BankHeader(CheckLayout layout, bool hasBankName, bool hasLogo)
    {
        // The logo, bank name and address rectangles are all laid out inside the bank block, from
        // the top down.
        var bankBounds = layout.Bank.Bounds;
        // The logo is clamped to the bank block so it can never be wider or taller than the block.
        var logoWidth = Math.Min(layout.Logo.Width, bankBounds.Width);
        var logoHeight = Math.Min(layout.Logo.Height, bankBounds.Height);
        // The logo is centered horizontally. For example, a 60-wide logo in a 200-wide block
        // starts 70 units in.
        var logoBounds = new PhysicalRectangle(
            bankBounds.X + (bankBounds.Width - logoWidth) / 2f,
            bankBounds.Y,
            logoWidth,
            logoHeight);
        // With a logo, the name starts 2 units below it. Without a logo, it starts 8 units below
        // the block top.
        var bankNameTopInset = hasLogo ? bankBounds.Y + logoHeight + 2f : bankBounds.Y + 8f;
        // With no bank name, the row has zero height, so the address moves up into its place.
        var bankNameHeight = hasBankName ? 18 : 0;
        var bankNameBounds = new PhysicalRectangle(
            bankBounds.X,
            bankNameTopInset,
            bankBounds.Width,
            bankNameHeight);
        // The address begins directly under the bank-name row, whether that row is reserved or
        // not.
        var addressTop = bankNameTopInset + bankNameHeight;
        // The height is floored at zero so a tall logo or name row cannot produce a negative
        // height.
        var addressBounds = new PhysicalRectangle(
            bankBounds.X,
            addressTop,
            bankBounds.Width,
            Math.Max(0f, bankBounds.Bottom - addressTop));
        return new(bankBounds, logoBounds, bankNameBounds, addressBounds);
    }
}

/// <summary>
/// Bank-header rectangles computed by <see cref="CheckFormGeometry.BankHeader"/>.
/// </summary>
/// <param name="GroupBounds">The bank block area.</param>
/// <param name="LogoBounds">Logo rectangle centered horizontally at the top of the group.</param>
/// <param name="BankNameBounds">Bank-name row below the logo.</param>
/// <param name="BankAddressBounds">Remaining area below the bank name for the address.</param>
public sealed record BankHeaderGeometry(
    PhysicalRectangle GroupBounds,
    PhysicalRectangle LogoBounds,
    PhysicalRectangle BankNameBounds,
    PhysicalRectangle BankAddressBounds);
