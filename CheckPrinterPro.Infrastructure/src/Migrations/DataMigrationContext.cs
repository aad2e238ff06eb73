/*
 * Immutable record with one value: the root directory path for application data.
 */
namespace CheckPrinterPro.Infrastructure.Migrations;

public sealed record DataMigrationContext(string ApplicationDataRoot);
