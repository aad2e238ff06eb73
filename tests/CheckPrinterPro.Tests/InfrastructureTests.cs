/*
 * Exercises the file-backed infrastructure against real files in a fresh temporary folder:
 * encrypted bank profiles, printer profiles, print history, settings, logo assets,
 * password-protected backups, the technical logger, update checks, release manifests, the legacy
 * inspector and the production build guard. xUnit builds a new instance for each test, so the
 * constructor makes a unique folder and Dispose deletes it, keeping tests apart. The Data record
 * wires every store to the file names a backup restore writes. FakeServer stands in for the
 * network so update checks run offline, and At and WriteFile keep every path under the test
 * folder.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json.Nodes;
using CheckPrinterPro.Core.Licensing;
using CheckPrinterPro.Core.Printing;
using CheckPrinterPro.Core.Profiles;
using CheckPrinterPro.Infrastructure.Backup;
using CheckPrinterPro.Infrastructure.Legacy;
using CheckPrinterPro.Infrastructure.Logging;
using CheckPrinterPro.Infrastructure.Release;
using CheckPrinterPro.Infrastructure.Storage;
using CheckPrinterPro.Infrastructure.Updates;

namespace CheckPrinterPro.Tests;

/// <summary>
/// Stores, backups, logging, update checks and release helpers, each in its own temp folder.
/// </summary>
public sealed class InfrastructureTests : IDisposable
{
    /// <summary>
    /// Shared by create, inspect and restore in the backup tests, so all three calls must use this
    /// same value to succeed.
    /// </summary>
    private const string Password = "correct horse battery";
    /// <summary>
    /// Never contacted, because FakeServer answers every request; it only has to be non-empty so
    /// the checker tries a request at all.
    /// </summary>
    private const string ManifestUrl = "http://127.0.0.1:8080/manifest.json";
    /// <summary>
    /// Content the asset store accepts for a .png file; the 16 zero bytes used for the .jpg case
    /// are refused, so the store checks content and not only the extension.
    /// </summary>
    private static readonly byte[] Png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13];
    /// <summary>
    /// The "N" format gives 32 hex digits with no dashes, so each test instance gets its own folder
    /// name.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "cpp-infra-" + Guid.NewGuid().ToString("N"));

    public InfrastructureTests() => Directory.CreateDirectory(_root);

    /// <summary>
    /// Recursive, so the Assets, Logs, Recovery, Profiles and site subfolders that tests create go
    /// too.
    /// </summary>
    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task BankProfilesAreStoredEncryptedAndReadBack()
    {
        var data = new Data(_root);
        var profile = Profile("Main");
        await data.Profiles.SaveAsync(profile);

        // A second Data on the same root reads through a fresh repository, so equality proves the
        // profile reached disk rather than a cache.
        Assert.Equal(profile, await new Data(_root).Profiles.GetAsync(profile.Id));
        // Reading the raw file shows the account number and holder name do not appear as plain
        // text.
        string stored = File.ReadAllText(At("bank-profiles.v1.json"));
        Assert.DoesNotContain(profile.AccountNumber, stored);
        Assert.DoesNotContain(profile.HolderName, stored);
    }

    /// <summary>
    /// Each row plants bad content before any store reads it: unparsable JSON gives
    /// InvalidDataException, an unknown version gives NotSupportedException, and an unreadable
    /// protectedPayload gives ProfileDecryptionException. For bank profiles the key "version" is
    /// refused where "formatVersion" is read, and a bare array is refused as history.
    /// </summary>
    [Theory]
    [InlineData("bank-profiles.v1.json", "{ not json", typeof(InvalidDataException))]
    [InlineData("bank-profiles.v1.json", "{\"version\":1,\"profiles\":[]}", typeof(NotSupportedException))]
    [InlineData("bank-profiles.v1.json", "{\"formatVersion\":1,\"profiles\":[{\"id\":\"5f0c7a3e-8b1d-4c2a-9e6f-0a1b2c3d4e5f\",\"protectedPayload\":\"AAAA\"}]}", typeof(ProfileDecryptionException))]
    [InlineData("printer-profiles.v1.json", "{ not json", typeof(InvalidDataException))]
    [InlineData("printer-profiles.v1.json", "{\"version\":2,\"profiles\":[]}", typeof(NotSupportedException))]
    [InlineData("print-history.v1.json", "[]", typeof(InvalidDataException))]
    [InlineData("print-history.v1.json", "{\"version\":2,\"activities\":[]}", typeof(NotSupportedException))]
    public async Task StoresRefuseMalformedOrForeignFilesAndLeaveThem(string file, string content, Type expected)
    {
        File.WriteAllText(At(file), content);
        var data = new Data(_root);
        // For printers and history the operation is a write, so the store must read and validate
        // the existing file before saving and must not overwrite it.
        Func<Task> read = file switch
        {
            "bank-profiles.v1.json" => () => data.Profiles.GetAllAsync(),
            "printer-profiles.v1.json" => () => data.Printers.SaveAsync(PrinterProfile.DefaultFor("PDF")),
            _ => () => data.History.AddAsync(Activity(DateTimeOffset.UtcNow)),
        };

        await Assert.ThrowsAsync(expected, read);
        // The refused file is left byte for byte as it was.
        Assert.Equal(content, File.ReadAllText(At(file)));
    }

    [Fact]
    public async Task SettingsFallBackOnADamagedFileAndSaySo()
    {
        var store = new JsonApplicationSettingsStore(At("settings.v1.json"));
        // Unlike the other stores, damaged JSON here does not throw: LoadAsync returns the
        // defaults and sets the flag.
        File.WriteAllText(store.StoragePath, "{ damaged");
        Assert.Equal(ApplicationSettings.Default, await store.LoadAsync());
        Assert.True(store.UsedFallbackOnLastLoad);

        // The flag reflects only the most recent LoadAsync, so a good save followed by a load
        // clears it.
        await store.SaveAsync(ApplicationSettings.Default with { DefaultChecksPerSheet = 3 });
        Assert.Equal(3, (await store.LoadAsync()).DefaultChecksPerSheet);
        Assert.False(store.UsedFallbackOnLastLoad);
    }

    [Fact]
    public async Task PrinterProfilesAreKeptOnePerPrinterName()
    {
        var store = new JsonPrinterProfileStore(At("printer-profiles.v1.json"));
        // "Office PDF" and "OFFICE pdf" differ only by case and share one entry, so the third save
        // replaces the first whole: HorizontalOffset falls back from 5 to 0 and the stored name is
        // the latest spelling.
        await store.SaveAsync(PrinterProfile.DefaultFor("Office PDF") with { HorizontalOffset = 5 });
        await store.SaveAsync(PrinterProfile.DefaultFor("Other"));
        await store.SaveAsync(PrinterProfile.DefaultFor("OFFICE pdf") with { MicrVerticalOffset = -3 });

        var reread = new JsonPrinterProfileStore(At("printer-profiles.v1.json"));
        Assert.Equal(2, (await reread.GetAllAsync()).Count);
        // A lookup with a third casing still finds the merged entry.
        var office = await reread.GetAsync("office PDF");
        Assert.Equal(("OFFICE pdf", 0f, -3f), (office!.ProfileName, office.HorizontalOffset, office.MicrVerticalOffset));
        // A whitespace-only printer name is refused.
        await Assert.ThrowsAsync<ArgumentException>(() => store.SaveAsync(PrinterProfile.DefaultFor(" ")));
    }

    [Fact]
    public async Task HistoryKeepsTheNewest250AndRecoveryChangesOnlyStatusAndNote()
    {
        var start = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
        var history = new JsonPrintHistoryRepository(At("print-history.v1.json"));
        // One minute before the loop's first entry, so it is the first to drop once the cap is
        // passed.
        var oldest = Activity(start.AddMinutes(-1));
        await history.AddAsync(oldest);
        // With the earlier one this makes 251 entries, one over the cap, so only the oldest is
        // dropped.
        for (int i = 0; i < 250; i++)
        {
            await history.AddAsync(Activity(start.AddMinutes(i), 1000 + i));
        }

        // Results are newest first: index 0 comes from i = 249 with check 1000 + 249 = 1249, and
        // index 1 carries 1248.
        var recent = await history.GetRecentAsync(250);
        Assert.Equal(250, recent.Count);
        Assert.DoesNotContain(recent, x => x.Id == oldest.Id);
        Assert.Equal(1249, recent[0].CheckNumbers[0]);

        // The padded note is stored trimmed as "jammed", while the check number and the other
        // fields stay as they were.
        await history.UpdateRecoveryAsync(recent[1].Id, PrintRecoveryStatus.Voided, "  jammed  ");
        // A fresh repository proves the change was persisted; index 1 of the two newest is the
        // entry just updated.
        var updated = (await new JsonPrintHistoryRepository(At("print-history.v1.json")).GetRecentAsync(2))[1];
        Assert.Equal((PrintRecoveryStatus.Voided, "jammed", 1248L, true),
            (updated.RecoveryStatus, updated.RecoveryNote, updated.CheckNumbers.Single(), updated.NextNumberAdvanced));
        // A 241-character note is refused.
        await Assert.ThrowsAsync<ArgumentException>(() =>
            history.UpdateRecoveryAsync(updated.Id, PrintRecoveryStatus.Misprinted, new string('x', 241)));
        // An id not in history gives KeyNotFoundException, and a null note is accepted up to that
        // check.
        await Assert.ThrowsAsync<KeyNotFoundException>(() =>
            history.UpdateRecoveryAsync(Guid.NewGuid(), PrintRecoveryStatus.Misprinted, null));
    }

    [Fact]
    public async Task AssetStoreImportsSafeImagesUnderManagedIds()
    {
        var assets = new ProfileAssetStore(At("Assets"));
        // The upper-case extension is accepted, and the returned id is 32 lowercase hex digits
        // plus ".png", so the source file name is not kept.
        string id = await assets.ImportAsync(WriteFile("Logo.PNG", Png));

        Assert.Matches("^[0-9a-f]{32}\\.png$", id);
        Assert.Equal(Png, File.ReadAllBytes(assets.ResolvePath(id)));
        // A .gif is refused by extension even with the same bytes; zero bytes named .jpg fail the
        // content check; a missing source gives FileNotFoundException.
        await Assert.ThrowsAsync<NotSupportedException>(() => assets.ImportAsync(WriteFile("logo.gif", Png)));
        await Assert.ThrowsAsync<InvalidDataException>(() => assets.ImportAsync(WriteFile("fake.jpg", new byte[16])));
        await Assert.ThrowsAsync<FileNotFoundException>(() => assets.ImportAsync(At("missing.bmp")));
        // Only the first import left a file, so failed imports write nothing into the folder.
        Assert.Single(Directory.GetFiles(At("Assets")));
    }

    /// <summary>
    /// Refused ids: a parent-folder prefix, a wrong extension, the dashed GUID form, a free name
    /// and an empty string; ThrowsAny also accepts types derived from ArgumentException.
    /// </summary>
    [Theory]
    [InlineData("../0123456789abcdef0123456789abcdef.png")]
    [InlineData("0123456789abcdef0123456789abcdef.gif")]
    [InlineData("01234567-89ab-cdef-0123-456789abcdef.png")]
    [InlineData("logo.png")]
    [InlineData("")]
    public void AssetStoreRefusesUnmanagedIds(string assetId) =>
        Assert.ThrowsAny<ArgumentException>(() => new ProfileAssetStore(At("Assets")).ResolvePath(assetId));

    [Fact]
    public async Task BackupRestoresByReplaceAndMergesByEachConflictStrategy()
    {
        // One item of each kind is stored, so the summary counts are each 1.
        var data = new Data(_root);
        string logo = await data.Assets.ImportAsync(WriteFile("logo.png", Png));
        var main = Profile("Main") with { LogoAssetId = logo };
        await data.Profiles.SaveAsync(main);
        await data.Printers.SaveAsync(PrinterProfile.DefaultFor("PDF") with { HorizontalOffset = 12 });
        await data.History.AddAsync(Activity(DateTimeOffset.UtcNow));
        await data.Settings.SaveAsync(ApplicationSettings.Default with { DefaultChecksPerSheet = 3 });
        string backup = At("data.checkprinterbackup");
        await data.Backups.CreateAsync(backup, Password);
        // InspectAsync reads the counts back without restoring anything.
        var summary = await data.Backups.InspectAsync(backup, Password);
        Assert.Equal((1, 1, 1, 1), (summary.ProfileCount, summary.AssetCount, summary.PrinterProfileCount, summary.HistoryCount));

        // Current data now differs from the backup: main's next number is 5000, a second profile
        // exists and settings are back to the defaults.
        await data.Profiles.SaveAsync(main with { NextCheckNumber = 5000 });
        await data.Profiles.SaveAsync(Profile("Other"));
        await data.Settings.SaveAsync(ApplicationSettings.Default);
        // Each merge runs on the state the previous one left, so the order of the three calls
        // matters.
        async Task<IReadOnlyList<BankProfile>> Merge(ProfileConflictStrategy strategy)
        {
            await data.Backups.RestoreAsync(backup, Password, new RestoreOptions(RestoreMode.Merge, strategy));
            return await data.Profiles.GetAllAsync();
        }

        // KeepExisting leaves main at 5000 and the count at 2, Main and Other.
        var kept = await Merge(ProfileConflictStrategy.KeepExisting);
        Assert.Equal((2, 5000L), (kept.Count, kept.Single(x => x.Id == main.Id).NextCheckNumber));
        // ReplaceWithBackup makes main equal the backed-up record again, still 2 profiles.
        var replaced = await Merge(ProfileConflictStrategy.ReplaceWithBackup);
        Assert.Equal((2, main), (replaced.Count, replaced.Single(x => x.Id == main.Id)));
        // ImportAsCopy adds a third profile under a new id, named with " (restored)", pointing at
        // the same logo asset.
        var copied = await Merge(ProfileConflictStrategy.ImportAsCopy);
        var copy = copied.Single(x => x.DisplayName == "Main (restored)");
        Assert.Equal((3, logo), (copied.Count, copy.LogoAssetId));
        Assert.NotEqual(main.Id, copy.Id);
        // Merges leave settings as saved before them.
        Assert.Equal(1, (await data.Settings.LoadAsync()).DefaultChecksPerSheet);

        // Replace mode drops Other and the copy, leaving only main, and restores the asset file,
        // the printer offset of 12, the single history entry and the settings value 3.
        var result = await data.Backups.RestoreAsync(
            backup, Password, new RestoreOptions(RestoreMode.ReplaceCurrentData, ProfileConflictStrategy.KeepExisting));
        Assert.Equal(main, Assert.Single(await data.Profiles.GetAllAsync()));
        Assert.Equal(Png, File.ReadAllBytes(data.Assets.ResolvePath(logo)));
        Assert.Equal(12f, Assert.Single(await data.Printers.GetAllAsync()).HorizontalOffset);
        Assert.Single(await data.History.GetRecentAsync(250));
        Assert.Equal(3, (await data.Settings.LoadAsync()).DefaultChecksPerSheet);
        // Four restores, each with a snapshot; three are retained, the newest being this one's.
        Assert.Equal(3, Directory.GetDirectories(At("Recovery")).Length);
        // RecoverySnapshotPath points at the copy of the data as it stood before this restore.
        Assert.True(File.Exists(Path.Combine(result.RecoverySnapshotPath, "bank-profiles.v1.json")));
    }

    [Fact]
    public async Task BackupWithoutProfilesRestoresAndAlteredOrWrongPasswordIsRefused()
    {
        var data = new Data(_root);
        string backup = At("empty.checkprinterbackup");
        // Taken from an empty data folder, with no profiles saved.
        await data.Backups.CreateAsync(backup, Password);

        var result = await data.Backups.RestoreAsync(
            backup, Password, new RestoreOptions(RestoreMode.ReplaceCurrentData, ProfileConflictStrategy.KeepExisting));
        Assert.Equal(0, result.ProfileCount);
        Assert.Empty(await data.Profiles.GetAllAsync());

        // A wrong password and an altered file both give InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => data.Backups.InspectAsync(backup, "wrong password"));
        // The backup is a JSON envelope with a "ciphertext" string; swapping its first character
        // between A and B changes it at the same length, and the right password then fails too.
        var envelope = JsonNode.Parse(File.ReadAllText(backup))!;
        string ciphertext = (string)envelope["ciphertext"]!;
        envelope["ciphertext"] = (ciphertext[0] == 'A' ? "B" : "A") + ciphertext.Substring(1);
        File.WriteAllText(backup, envelope.ToJsonString());
        await Assert.ThrowsAsync<InvalidDataException>(() => data.Backups.InspectAsync(backup, Password));
    }

    [Fact]
    public void LoggerWritesOneLinePerEventWithoutMessagesOrTextAndNeverThrows()
    {
        var logger = new TechnicalFileLogger(At("Logs"));
        var failure = new InvalidOperationException("account 123456789");
        // The number is written as it is, while the string value is replaced by "(text)", so free
        // text never reaches the log.
        logger.Information("app-started", new Dictionary<string, object?> { ["checks"] = 3, ["holder"] = "Jane Payee" });
        logger.Error("print-failed", failure);

        // The code joins the event name and the exception's short type name.
        Assert.Equal("print-failed:InvalidOperationException", logger.LastErrorCode);
        // Exactly one file whose name matches the pattern, holding two lines, one per event.
        string[] lines = File.ReadAllLines(Assert.Single(Directory.GetFiles(At("Logs"), "checkprinterpro-????????.log")));
        Assert.Equal(2, lines.Length);
        Assert.Contains("app-started checks=3 holder=(text)", lines[0]);
        // The error line ends with the full type name and the HResult as eight uppercase hex
        // digits, without the exception message.
        Assert.EndsWith($"print-failed System.InvalidOperationException 0x{failure.HResult:X8}", lines[1]);
        Assert.DoesNotContain("123456789", lines[1]);

        // A file placed where the Logs folder must go makes the path unwritable; Error must return
        // without throwing.
        File.WriteAllText(At("not-a-folder"), "");
        new TechnicalFileLogger(Path.Combine(At("not-a-folder"), "Logs")).Error("unwritable", failure);
    }

    /// <summary>
    /// Rows: "2.0" against "2.0.0" counts as equal; an empty URL means not configured; an
    /// unparsable installed version, a non-success status, a non-JSON body or a non-numeric version
    /// each give UnableToCheck, and FakeServer's two thrown exceptions map to the unreachable and
    /// timeout messages.
    /// </summary>
    [Theory]
    [InlineData(ManifestUrl, "2.0", HttpStatusCode.OK, "{\"version\":\"2.0.0\"}", UpdateCheckStatus.UpToDate, "2.0 is up to date")]
    [InlineData("", "2.0.0", HttpStatusCode.OK, "{\"version\":\"9.0\"}", UpdateCheckStatus.UnableToCheck, "not configured in this build")]
    [InlineData(ManifestUrl, "unknown", HttpStatusCode.OK, "{\"version\":\"9.0\"}", UpdateCheckStatus.UnableToCheck, "installed version")]
    [InlineData(ManifestUrl, "2.0.0", HttpStatusCode.NotFound, "", UpdateCheckStatus.UnableToCheck, "answered 404")]
    [InlineData(ManifestUrl, "2.0.0", HttpStatusCode.OK, "<html>", UpdateCheckStatus.UnableToCheck, "could not be read")]
    [InlineData(ManifestUrl, "2.0.0", HttpStatusCode.OK, "{\"version\":\"next\"}", UpdateCheckStatus.UnableToCheck, "could not be read")]
    [InlineData(ManifestUrl, "2.0.0", HttpStatusCode.OK, "!offline", UpdateCheckStatus.UnableToCheck, "could not be reached")]
    [InlineData(ManifestUrl, "2.0.0", HttpStatusCode.OK, "!timeout", UpdateCheckStatus.UnableToCheck, "did not answer in time")]
    public async Task UpdateCheckerAnswersFromTheManifest(
        string url, string installed, HttpStatusCode status, string body, UpdateCheckStatus expected, string message)
    {
        // HttpClient runs over FakeServer, so no request leaves the process.
        var result = await new ApplicationUpdateChecker(new HttpClient(new FakeServer(status, body)), url).CheckAsync(installed);

        Assert.Equal(expected, result.Status);
        Assert.Contains(message, result.Message);
    }

    [Fact]
    public async Task ReleaseManifestIsWrittenWithHashesAndReadByTheUpdateChecker()
    {
        string exe = WriteFile("CheckPrinterPro.App.exe", [1, 2, 3]);
        string installer = WriteFile("CheckPrinterPro-Setup.exe", [4, 5]);
        // Create hashes both files given by path.
        var manifest = ReleaseManifestGenerator.Create(
            "CheckPrinter Pro", "2.1.0", "x64", DateTimeOffset.UtcNow, exe, installer, 1, "10.0.19041");
        // The site folder does not exist yet, so WriteAsync must create the parent folder.
        await ReleaseManifestGenerator.WriteAsync(At("site/manifest.json"), manifest);
        // The current directory is process-wide, so it is put back in finally even if the write
        // throws.
        string previous = Environment.CurrentDirectory;
        Environment.CurrentDirectory = At("site");
        try
        {
            // A bare file name is written in the current directory.
            await ReleaseManifestGenerator.WriteAsync("copy.json", manifest);
        }
        finally
        {
            Environment.CurrentDirectory = previous;
        }

        // The inputs are fixed bytes, so the lowercase hex digest is fixed too.
        Assert.Equal(
            "039058c6f2c0cb492c533b0a4d14ef77cc0f78abccced5287d84a1a2011cfb81",
            manifest.Executable.Sha256);
        string json = File.ReadAllText(At("site/manifest.json"));
        // Both writes produce identical text.
        Assert.Equal(json, File.ReadAllText(At("site/copy.json")));
        // The checker reads the written manifest: 2.1.0 is newer than 2.0.0, so the message names
        // the product and both versions.
        var result = await new ApplicationUpdateChecker(new HttpClient(new FakeServer(HttpStatusCode.OK, json)), ManifestUrl)
            .CheckAsync("2.0.0");
        Assert.Equal(
            new UpdateCheckResult(UpdateCheckStatus.UpdateAvailable, "CheckPrinter Pro 2.1.0 is available (installed 2.0.0)."),
            result);
    }

    [Fact]
    public async Task LegacyInspectorListsProfilesWithoutImportingThem()
    {
        var inspector = new LegacyProfileInspector();
        // With no Profiles folder there is still one item, and it cannot be imported.
        var missing = Assert.Single((await inspector.InspectAsync(_root)).Items);
        Assert.False(missing.CanImport);

        // The .sha file is listed and the .txt ignored; even the listed file is not importable.
        WriteFile("Profiles/main.sha", [1]);
        WriteFile("Profiles/notes.txt", [1]);
        var item = Assert.Single((await inspector.InspectAsync(_root)).Items);
        Assert.Equal((At("Profiles/main.sha"), false), (item.SourcePath, item.CanImport));
    }

    [Fact]
    public void BuildGuardPassesOnlyAReleaseProductionPackage()
    {
        var good = new ProductionBuildGuardConfiguration("Release", true, false, "Production", false, false, false);
        Assert.Empty(ProductionBuildGuard.Validate(good));
        // A non-production Debug build also passes, so the rules apply only to production
        // packages.
        Assert.Empty(ProductionBuildGuard.Validate(good with { IsProductionPackage = false, Configuration = "Debug" }));
        // Each of the four changed properties yields one problem, giving a count of 4.
        Assert.Equal(
            4,
            ProductionBuildGuard.Validate(good with
            {
                Configuration = "Debug",
                DevelopmentBypassEnabled = true,
                LicenseServiceImplementation = "production",
                ContainsPrivateSigningKey = true,
            }).Count);
    }

    /// <summary>
    /// Names containing "/" become paths in subfolders of the test root.
    /// </summary>
    private string At(string name) => Path.Combine(_root, name);

    private string WriteFile(string name, byte[] content)
    {
        string path = At(name);
        // Creates the parent folders first so nested names such as "Profiles/main.sha" can be
        // written.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, content);
        return path;
    }

    /// <summary>
    /// Fixed account details let tests search stored files for them.
    /// </summary>
    private static BankProfile Profile(string name) => BankProfile.CreateNew(name) with
    {
        HolderName = "Test Holder",
        RoutingNumber = "011000015",
        AccountNumber = "987654321",
    };

    /// <summary>
    /// Recovery status starts as NotReviewed with no note, which the history test later changes
    /// through UpdateRecoveryAsync.
    /// </summary>
    private static PrintActivity Activity(DateTimeOffset at, long checkNumber = 1001) => new(
        Guid.NewGuid(), at, Guid.NewGuid(), "Main", [checkNumber], "PDF", PrintJobState.Submitted, true,
        PrintRecoveryStatus.NotReviewed, null, PrintRequestMode.Normal, null);

    /// <summary>
    /// The real stores over one data folder, named as the restore writes them.
    /// </summary>
    private sealed record Data(string Root)
    {
        /// <summary>
        /// Each Data instance makes its own stores; a second instance on the same root reads the
        /// same files afresh.
        /// </summary>
        public EncryptedBankProfileRepository Profiles { get; } = new(Path.Combine(Root, "bank-profiles.v1.json"));
        public JsonApplicationSettingsStore Settings { get; } = new(Path.Combine(Root, "settings.v1.json"));
        public JsonPrinterProfileStore Printers { get; } = new(Path.Combine(Root, "printer-profiles.v1.json"));
        public JsonPrintHistoryRepository History { get; } = new(Path.Combine(Root, "print-history.v1.json"));
        public ProfileAssetStore Assets { get; } = new(Path.Combine(Root, "Assets"));
        /// <summary>
        /// Expression-bodied, so each access builds a new service over the same store instances;
        /// the Recovery snapshots appear under Root.
        /// </summary>
        public PortableBackupService Backups =>
            new(Profiles, Settings, Printers, History, Assets, Path.Combine(Root, "Layouts"), Root);
    }

    /// <summary>
    /// Answers every request with one status and body; "!offline" and "!timeout" fail like HttpClient does.
    /// </summary>
    private sealed class FakeServer(HttpStatusCode status, string body) : HttpMessageHandler
    {
        /// <summary>
        /// Throwing here reaches the checker as the exceptions HttpClient raises for a lost
        /// connection or a timeout.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            body switch
            {
                "!offline" => throw new HttpRequestException("No connection."),
                "!timeout" => throw new TaskCanceledException(),
                _ => Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body) }),
            };
    }
}
