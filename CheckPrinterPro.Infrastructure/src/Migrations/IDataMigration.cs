/*
 * Describes one data migration step: an identifier, its from and to versions, and an async apply
 * action.
 */
namespace CheckPrinterPro.Infrastructure.Migrations;

public interface IDataMigration
{
    string Id { get; }
    int FromVersion { get; }
    int ToVersion { get; }
    Task ApplyAsync(DataMigrationContext context, CancellationToken cancellationToken = default);
}
