using System.IO;
using CheckPrinterPro.Core.Layout;
using CheckPrinterPro.Core.Licensing;
using CheckPrinterPro.Core.Micr;
using CheckPrinterPro.Core.Models;
using CheckPrinterPro.Core.Money;
using CheckPrinterPro.Core.Printing;
using CheckPrinterPro.Core.Profiles;
using CheckPrinterPro.Core.Validation;
using Org.BouncyCastle.Crypto;

namespace CheckPrinterPro.Tests;

public sealed class CoreTests
{
    [Theory]
    [InlineData(1234.5, "One Thousand Two Hundred Thirty-Four and 50/100 Dollars")]
    [InlineData(0.07, "Zero and 07/100 Dollars")]
    [InlineData(999999999.99, "Nine Hundred Ninety-Nine Million Nine Hundred Ninety-Nine Thousand Nine Hundred Ninety-Nine and 99/100 Dollars")]
    public void AmountInWordsSpellsDollarsAndCents(decimal amount, string expected) =>
        Assert.Equal(expected, AmountToWordsConverter.ToCheckWords(amount));

    [Fact]
    public void SequentialNumbersStartAtNextAndAllowOneToThree()
    {
        Assert.Equal([1001L, 1002L, 1003L], CheckNumberPolicy.Sequential(1001, 3).Select(x => x.Value));
        Assert.Throws<ArgumentOutOfRangeException>(() => CheckNumberPolicy.Sequential(1001, 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => CheckNumberPolicy.Sequential(1001, 4));
        Assert.Throws<ArgumentOutOfRangeException>(() => CheckNumberPolicy.Sequential(0, 1));
    }

    [Theory]
    [InlineData(PrintJobState.Submitted, PrintRequestMode.Normal, CheckPrintMode.Complete, 1001, new long[] { 1001, 1002 }, true, 1003)]
    [InlineData(PrintJobState.Submitted, PrintRequestMode.Normal, CheckPrintMode.BodyOnly, 1001, new long[] { 1001 }, true, 1002)]
    [InlineData(PrintJobState.Submitted, PrintRequestMode.IntentionalReprint, CheckPrintMode.Complete, 1001, new long[] { 1001 }, false, 1001)]
    [InlineData(PrintJobState.Submitted, PrintRequestMode.Normal, CheckPrintMode.MicrOnly, 1001, new long[] { 1001 }, false, 1001)]
    [InlineData(PrintJobState.Failed, PrintRequestMode.Normal, CheckPrintMode.Complete, 1001, new long[] { 1001 }, false, 1001)]
    [InlineData(PrintJobState.Submitted, PrintRequestMode.Normal, CheckPrintMode.Complete, 1005, new long[] { 1001, 1002 }, true, 1005)]
    public void NextCheckNumberAdvancesOnlyForNormalSubmittedJobsAndNeverBackward(
        PrintJobState state, PrintRequestMode mode, CheckPrintMode printMode, long current, long[] submitted,
        bool advances, long expected)
    {
        Assert.Equal(advances, PrintWorkflowPolicy.ShouldAdvance(state, mode, printMode));
        Assert.Equal(expected, PrintWorkflowPolicy.NextAfter(state, mode, printMode, current,
            submitted.Select(x => new CheckNumber(x))));
    }

    [Fact]
    public void CheckNumberPolicyIgnoresUnsubmittedJobs() =>
        Assert.Equal(1001, CheckNumberPolicy.NextAfter(PrintJobState.UserCancelled, 1001, [new CheckNumber(1001)]));

    [Theory]
    [InlineData(CheckPrintMode.Complete, CheckPrintMode.BodyOnly, true, PrintJobState.Submitted, true)]
    [InlineData(CheckPrintMode.MicrOnly, CheckPrintMode.BodyOnly, true, PrintJobState.Submitted, false)]
    [InlineData(CheckPrintMode.BodyOnly, CheckPrintMode.MicrOnly, true, PrintJobState.Submitted, false)]
    [InlineData(CheckPrintMode.Complete, CheckPrintMode.Complete, false, PrintJobState.Submitted, false)]
    [InlineData(CheckPrintMode.Complete, CheckPrintMode.Complete, true, PrintJobState.Failed, false)]
    public void DuplicateWarningNeedsSameProfileSubmittedNumberAndSharedLayer(
        CheckPrintMode requested, CheckPrintMode logged, bool sameProfile, PrintJobState result, bool expected)
    {
        var profileId = Guid.NewGuid();
        var activity = new PrintActivity(Guid.NewGuid(), DateTimeOffset.UtcNow, sameProfile ? profileId : Guid.NewGuid(),
            "Main", [1001, 1002], "PDF", result, true, PrintRecoveryStatus.NotReviewed, null,
            PrintRequestMode.Normal, null, logged);
        Assert.Equal(expected, PrintWorkflowPolicy.IsRecentDuplicate(profileId, [1002, 1003], requested, [activity]));
    }

    [Theory]
    [InlineData(CheckPrintMode.Complete, "Complete Check", "Complete", "Prints the full check, including the MICR line.")]
    [InlineData(CheckPrintMode.MicrOnly, "MICR Line Only", "MICR Only", "Prints only the MICR routing/account/check-number line for preparing check stock with MICR toner.")]
    [InlineData(CheckPrintMode.BodyOnly, "Check Body Only", "Body Only", "Prints the check without the MICR line for stock that already has MICR information printed.")]
    public void PrintModeNames(CheckPrintMode mode, string display, string history, string description)
    {
        Assert.Equal(display, CheckPrintModePolicy.DisplayName(mode));
        Assert.Equal(history, CheckPrintModePolicy.HistoryDisplayName(mode));
        Assert.Equal(description, CheckPrintModePolicy.Description(mode));
    }

    [Fact]
    public void UndefinedPrintModeHasNoName()
    {
        var undefined = (CheckPrintMode)99;
        Assert.Throws<ArgumentOutOfRangeException>(() => CheckPrintModePolicy.DisplayName(undefined));
        Assert.Throws<ArgumentOutOfRangeException>(() => CheckPrintModePolicy.HistoryDisplayName(undefined));
        Assert.Throws<ArgumentOutOfRangeException>(() => CheckPrintModePolicy.Description(undefined));
    }

    [Theory]
    [InlineData(PrintOutputKind.DiagnosticTestVoid, LicenseState.Missing, false, true)]
    [InlineData(PrintOutputKind.Production, LicenseState.Active, true, true)]
    [InlineData(PrintOutputKind.Production, LicenseState.Missing, false, false)]
    [InlineData(PrintOutputKind.Production, LicenseState.LicensingServiceUnavailable, true, false)]
    public void OnlyTestVoidsPrintWithoutALicenceThatAllowsPrinting(
        PrintOutputKind kind, LicenseState state, bool entitled, bool expected) =>
        Assert.Equal(expected, PrintAuthorizationPolicy.CanSubmit(kind, new LicenseStatus(state, null, "", entitled)));

    [Theory]
    [InlineData(LicenseState.DeviceLimitReached, "This license has reached its activation limit.")]
    [InlineData(LicenseState.WrongMajorVersion, "Status message")]
    [InlineData(LicenseState.Revoked, "This license has been revoked.")]
    [InlineData(LicenseState.ConfigurationRequired, "CheckPrinter Pro licensing is not configured correctly in this build.")]
    [InlineData(LicenseState.Missing, "CheckPrinter Pro must be activated with a valid license before checks can be printed or exported.")]
    public void DenialMessagePerLicenceState(LicenseState state, string expected) =>
        Assert.Equal(expected, PrintAuthorizationPolicy.DenialMessage(new LicenseStatus(state, null, "Status message")));

    [Theory]
    [InlineData(" ", 0, 0, CheckEntryField.Payee)]
    [InlineData("Acme", 0, 0, CheckEntryField.Amount)]
    [InlineData("Acme", 1000000000, 1, CheckEntryField.Amount)]
    [InlineData("Acme", 5, 0, CheckEntryField.CheckNumber)]
    [InlineData("Acme", 5, 1, CheckEntryField.None)]
    public void EntryValidationReportsFirstInvalidField(string payee, decimal amount, long number, CheckEntryField expected)
    {
        var result = CheckEntryValidator.Validate(payee, amount, number);
        Assert.Equal(expected, result.FirstInvalidField);
        Assert.Equal(expected == CheckEntryField.None, result.IsValid);
    }

    [Theory]
    [InlineData(3, false, true)]
    [InlineData(0, false, false)]
    [InlineData(4, false, false)]
    [InlineData(2, true, false)]
    public void SheetHoldsOneToThreeChecksOfOneKind(int count, bool mixSamples, bool valid)
    {
        var sheet = new CheckSheet(Enumerable.Range(0, count)
            .Select(i => Check(1001 + i) with { IsSample = mixSamples && i == 1 }).ToArray());
        var error = Record.Exception(sheet.Validate);
        Assert.Equal(valid, error is null);
        Assert.True(valid || error is InvalidOperationException);
    }

    [Fact]
    public void ProfileGivesTheMicrLineOfItsChecks()
    {
        var profile = Profile() with { AccountNumber = "12-3456" };
        profile.Validate();
        var check = Check(42) with { Account = profile.ToCheckAccount() };
        Assert.Equal("A011000015A  12D3456C  0042", new LegacyCompatibleMicrEncoder().Encode(check.Micr));
    }

    [Theory]
    [InlineData("123456789", "1234", true, true)]
    [InlineData("123456789", "1234", false, false)]
    [InlineData("12345678", "1234", true, false)]
    [InlineData("\uFF10\uFF11\uFF11\uFF10\uFF10\uFF10\uFF10\uFF11\uFF15", "1234", true, false)]
    [InlineData("011000015", "123", false, false)]
    [InlineData("011000015", "12a4", false, false)]
    [InlineData("011000015", "----", false, false)]
    [InlineData("011000015", "\uFF11\uFF12\uFF13\uFF14", false, false)]
    public void MicrEncoderRefusesBadRoutingOrAccount(string routing, string account, bool sample, bool valid)
    {
        var error = Record.Exception(() => new LegacyCompatibleMicrEncoder().Encode(
            new MicrData(routing, account, new CheckNumber(7), sample)));
        Assert.Equal(valid, error is null);
        Assert.True(valid || error is ArgumentException);
    }

    [Theory]
    [InlineData("123456780", true)]
    [InlineData("011000015", true)]
    [InlineData("123456789", false)]
    [InlineData("12345678", false)]
    [InlineData("0110000150", false)]
    [InlineData("01100001A", false)]
    [InlineData("\uFF10\uFF11\uFF11\uFF10\uFF10\uFF10\uFF10\uFF11\uFF11", false)]
    [InlineData(null, false)]
    public void RoutingNumberNeedsNineDigitsWithAbaChecksum(string? routing, bool expected) =>
        Assert.Equal(expected, BankingValidation.IsValidAbaRoutingNumber(routing));

    [Theory]
    [InlineData(500, 860, 1320, 860)]
    [InlineData(1000, 20000, 1000, 860)]
    public void NormalizeRepairsOutOfRangeWindowSize(int width, int height, int expectedWidth, int expectedHeight)
    {
        var settings = (ApplicationSettings.Default with { WindowWidth = width, WindowHeight = height }).Normalize();
        Assert.Equal((expectedWidth, expectedHeight), (settings.WindowWidth, settings.WindowHeight));
        settings.Validate();
    }

    [Fact]
    public void NormalizeRepairsMissingBackgroundButNotChecksPerSheet()
    {
        var repaired = (ApplicationSettings.Default with { DefaultBackground = null }).Normalize();
        repaired.Validate();
        Assert.Equal(BackgroundAppearance.Default, repaired.DefaultBackground);
        Assert.Throws<InvalidDataException>(() => (ApplicationSettings.Default with { DefaultChecksPerSheet = 4 }).Normalize().Validate());
    }

    [Theory]
    [InlineData("id")]
    [InlineData("name")]
    [InlineData("holder")]
    [InlineData("routing")]
    [InlineData("account")]
    [InlineData("number")]
    [InlineData("background")]
    [InlineData("opacity")]
    public void ProfileValidateRejectsBrokenProfile(string broken)
    {
        var profile = Profile();
        profile = broken switch
        {
            "id" => profile with { Id = Guid.Empty },
            "name" => profile with { DisplayName = " " },
            "holder" => profile with { HolderName = "" },
            "routing" => profile with { RoutingNumber = "123456789" },
            "account" => profile with { AccountNumber = "12" },
            "number" => profile with { NextCheckNumber = 1_000_000_000 },
            "background" => profile with { Background = null! },
            _ => profile with { Background = BackgroundAppearance.Default with { OpacityPercent = 61 } }
        };
        Assert.Throws<InvalidDataException>(profile.Validate);
    }

    [Fact]
    public void ReferencedAssetIdsSkipBlankImages() =>
        Assert.Equal(["logo", "background"],
            (Profile() with { LogoAssetId = "logo", SignatureAssetId = " ", BackgroundAssetId = "background" }).ReferencedAssetIds);

    [Theory]
    [InlineData(false, UnsavedChangesDecision.Cancel, true)]
    [InlineData(true, UnsavedChangesDecision.Cancel, false)]
    [InlineData(true, UnsavedChangesDecision.DiscardAndContinue, true)]
    public void ProfileSwitchNeedsDiscardOfUnsavedChanges(bool unsaved, UnsavedChangesDecision decision, bool expected) =>
        Assert.Equal(expected, ProfileSwitchPolicy.CanSwitch(unsaved, decision));

    private const string KeyId = "test-key";
    private static readonly DateTimeOffset Now = new(2020, 1, 1, 0, 0, 0, TimeSpan.Zero);
    private static readonly AsymmetricCipherKeyPair SigningKeys = TestSigning.NewKeyPair();

    [Theory]
    [InlineData("", LicenseState.Active, true)]
    [InlineData("tampered", LicenseState.InvalidSignature, false)]
    [InlineData("key", LicenseState.InvalidSignature, false)]
    [InlineData("environment", LicenseState.InvalidLicense, false)]
    [InlineData("product", LicenseState.WrongProduct, false)]
    [InlineData("major", LicenseState.WrongMajorVersion, false)]
    [InlineData("device", LicenseState.ActivationRequired, false)]
    [InlineData("revoked", LicenseState.Revoked, false)]
    [InlineData("expired", LicenseState.Expired, false)]
    [InlineData("unavailable", LicenseState.LicensingServiceUnavailable, true)]
    public void VerifierReportsStateOfSignedLicence(string change, LicenseState expected, bool valid)
    {
        var deviceId = Guid.NewGuid();
        var entitlement = new LicenseEntitlement(Guid.NewGuid(), "REF-1", "CPRO", 1,
            LicenseEntitlementType.PerpetualMajorVersion, Selnero1.Licensing.Contracts.LicenseKind.Standard, "Customer",
            Now.AddDays(-10), Now.AddDays(1), deviceId, Guid.NewGuid(), "device-1", null, null, false);
        entitlement = change switch
        {
            "environment" => entitlement with { Environment = "Development" },
            "product" => entitlement with { ProductId = "OTHER" },
            "major" => entitlement with { MajorVersion = 2 },
            "device" => entitlement with { DeviceId = Guid.NewGuid() },
            "revoked" => entitlement with { Revoked = true },
            "expired" => entitlement with { ExpiresUtc = Now },
            _ => entitlement
        };
        var document = Sign(entitlement, change == "key" ? "unknown-key" : KeyId);
        if (change == "tampered")
            document = document with { Entitlement = entitlement with { CustomerDisplayName = "Someone else" } };
        var keys = new Dictionary<string, byte[]>
        {
            [KeyId] = TestSigning.PublicKey(SigningKeys)
        };

        var status = SignedLicenseVerifier.Evaluate(document, keys, "CPRO", 1, deviceId,
            serviceUnavailable: change == "unavailable", now: Now);

        Assert.Equal(expected, status.State);
        Assert.Equal(valid, status.HasValidEntitlement);
        Assert.Equal(expected == LicenseState.Active, status.AllowsPrinting);
    }

    [Theory]
    [InlineData("cpro abcd efgh jkmn", "CPRO-ABCD-EFGH-JKMN")]
    [InlineData("CPRO-2345-6789-ZZZZ", "CPRO-2345-6789-ZZZZ")]
    [InlineData("XPRO-ABCD-EFGH-JKMN", null)]
    [InlineData("CPRO-ABCD-EFGH-JKM", null)]
    [InlineData("CPRO-ABCD-EFGH-JKMNP", null)]
    [InlineData("CPRO-ABC0-EFGH-JKMN", null)]
    [InlineData("CPRO-ABC1-EFGH-JKMN", null)]
    [InlineData("CPRO-ABCI-EFGH-JKMN", null)]
    [InlineData("CPRO-ABCO-EFGH-JKMN", null)]
    public void LicenceKeyParsingNormalizesOrRefuses(string input, string? expected)
    {
        Assert.Equal(expected is not null, LicenseKey.TryParse(input, out var key));
        Assert.Equal(expected, key.Value);
    }

    [Fact]
    public void CreatedLicenceKeyParsesBack()
    {
        var created = LicenseKey.Create();
        Assert.True(LicenseKey.TryParse(created.Value, out var parsed));
        Assert.Equal(created, parsed);
    }

    private static BankProfile Profile() => BankProfile.CreateNew("Main") with
    {
        HolderName = "Jane Doe",
        RoutingNumber = "011000015",
        AccountNumber = "123456789"
    };

    private static CheckDocument Check(long number) => new(
        Profile().ToCheckAccount(), new CheckPayee("Acme"), new CheckAmount(12.34m), new CheckNumber(number),
        new DateOnly(2024, 1, 2), null, new CheckImageOptions(), CheckSheetPosition.Top);

    private static SignedLicenseDocument Sign(LicenseEntitlement entitlement, string keyId) =>
        TestSigning.Sign(new SignedLicenseDocument(SignedLicenseVerifier.CurrentFormatVersion, keyId,
            "ECDSA_P256_SHA256", entitlement, ""), SigningKeys);
}
