/*
 * Describes the items a legacy import found: each source's kind and path, whether it can be
 * imported, and any warning.
 */
namespace CheckPrinterPro.Core.Persistence;

public sealed record LegacyImportItem(
 string SourceKind,
 string SourcePath,
 bool CanImport,
 string? Warning);

public sealed record LegacyImportPlan(IReadOnlyList<LegacyImportItem> Items);
