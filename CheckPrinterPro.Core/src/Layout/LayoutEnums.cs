namespace CheckPrinterPro.Core.Layout;

/// <summary>
/// Where a stored layout came from; a file without an origin reads as the built-in default.
/// </summary>
public enum LayoutOrigin
{
    BuiltInDefault,
    UserCopy
}

public enum LayoutHorizontalAlignment
{
    Left,
    Center,
    Right
}

public enum LayoutVerticalAlignment
{
    Top,
    Center,
    Bottom
}

/// <summary>
/// Loads and saves check layouts by id.
/// </summary>
public interface ICheckLayoutStore
{
    Task<CheckLayout> LoadAsync(string layoutId, CancellationToken cancellationToken = default);
    Task SaveAsync(CheckLayout layout, CancellationToken cancellationToken = default);
}
