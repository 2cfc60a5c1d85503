/*
 * Tests for licensing and settings logic that needs no running service: trial and certificate
 * evaluation against a fixed clock, mapping of server replies, the refresh schedule, the choice of
 * install date, the manager path check, machine id hashing, and settings migration and import
 * filtering. Certificates are built by serializing a LicensePayload and signing it with TestKeys,
 * and Eval checks them against that key's PEM, so each case changes one field of an otherwise
 * valid certificate.
 */
using System.Text.Json;
using LanreZa.Core;

namespace LanreZa.Tests;

public class LicenseTests
{
    /// <summary>
    /// A fixed UTC instant, so day counts do not depend on when the tests run.
    /// </summary>
    private static readonly DateTime Now = new(2026, 6, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Defaults give a version 1 certificate for machine m1, issued a day before Now, valid until
    /// 30 days after it and with no expiry; each test overrides one argument.
    /// </summary>
    private static string Cert(string machine = "m1", DateTime? expires = null, DateTime? validUntil = null, int v = 1) =>
        TestKeys.Sign(JsonSerializer.Serialize(new LicensePayload(v, "KEY-1", machine, "annual", expires, Now.AddDays(-1),
            validUntil ?? Now.AddDays(30)), JsonOpts.Options));

    private static LicenseKind Eval(string? cert, DateTime? install = null) =>
        LicenseEvaluator.Evaluate(Now, install ?? Now, cert, "m1", TestKeys.Pem).Kind;

    [Fact]
    public void TrialCountsThirtyDaysFromInstall()
    {
        // Installed 0.8 days ago still shows 30 days left, so partial days round up (30 − 0.8 =
        // 29.2 → 30); at exactly 30 days the trial has ended and blocking stops.
        var s = LicenseEvaluator.Evaluate(Now, Now.AddDays(-0.8), null, "m1", TestKeys.Pem);
        Assert.Equal((LicenseKind.Trial, (int?)30, true), (s.Kind, s.TrialDaysLeft, s.CanBlock));
        var ended = LicenseEvaluator.Evaluate(Now, Now.AddDays(-30), null, "m1", TestKeys.Pem);
        Assert.Equal((LicenseKind.TrialExpired, false), (ended.Kind, ended.CanBlock));
    }

    [Fact]
    public void CertificateDecidesWhenPresent()
    {
        // A valid certificate decides the state even 400 days after install, long past the trial.
        Assert.Equal(LicenseKind.Licensed, Eval(Cert(), install: Now.AddDays(-400)));
        Assert.True(LicenseEvaluator.Evaluate(Now, Now, Cert(), "m1", TestKeys.Pem).CanBlock);
        // A different machine, an unknown payload version or a tampered signature all give
        // Invalid.
        Assert.Equal(LicenseKind.Invalid, Eval(Cert(machine: "other")));
        Assert.Equal(LicenseKind.Invalid, Eval(Cert(v: 2)));
        Assert.Equal(LicenseKind.Invalid, Eval(Cert() + "x"));
        // the built-in key does not accept a certificate signed by another key
        Assert.Equal(LicenseKind.Invalid, LicenseEvaluator.Evaluate(Now, Now, Cert(), "m1").Kind);
        // An expiry equal to Now already counts as expired.
        Assert.Equal(LicenseKind.LicenseExpired, Eval(Cert(expires: Now)));
        // validUntil one second in the past gives OfflineTooLong, and that state does not allow
        // blocking.
        Assert.Equal(LicenseKind.OfflineTooLong, Eval(Cert(validUntil: Now.AddSeconds(-1))));
        Assert.False(new LicenseState(LicenseKind.OfflineTooLong).CanBlock);
    }

    [Fact]
    public void ResponseMapClearsOnlyOnKeyRejections()
    {
        // Map clears the stored key only for invalid_key, not for seat_in_use; an ok reply without
        // a certificate and a null reply both map to LicenseNetwork.
        Assert.Equal(new LicenseOutcome("c", false, null), LicenseResponse.Map(new LicenseApiResponse(true, "c", null, null)));
        Assert.Equal(new LicenseOutcome(null, true, "LicenseInvalidKey"), LicenseResponse.Map(new LicenseApiResponse(false, null, "invalid_key", null)));
        Assert.Equal(new LicenseOutcome(null, false, "LicenseSeatInUse"), LicenseResponse.Map(new LicenseApiResponse(false, null, "seat_in_use", null)));
        Assert.Equal("LicenseNetwork", LicenseResponse.Map(new LicenseApiResponse(true, null, null, null)).ErrorCode);
        Assert.Equal("LicenseNetwork", LicenseResponse.Map(null).ErrorCode);

        // Accept returns the very same outcome object when its certificate verifies for this
        // machine, and a LicenseBadResponse outcome when it was issued for another one.
        var good = new LicenseOutcome(Cert(), false, null);
        Assert.Same(good, LicenseResponse.Accept(good, "m1", TestKeys.Pem));
        Assert.Equal("LicenseBadResponse", LicenseResponse.Accept(good, "m2", TestKeys.Pem).ErrorCode);
    }

    [Fact]
    public void ScheduleWeeklyWhenLicensedElseRetry()
    {
        var licensed = LicenseEvaluator.Evaluate(Now, Now, Cert(validUntil: Now.AddDays(30)), "m1", TestKeys.Pem);
        // For a licensed state with 30 days of validity the refresh is weekly: six days since the
        // last run is too soon, seven is due.
        Assert.False(LicenseSchedule.ShouldRefresh(Now, Now.AddDays(-6), Now.AddDays(-6), licensed, true));
        Assert.True(LicenseSchedule.ShouldRefresh(Now, Now.AddDays(-7), Now.AddDays(-7), licensed, true));
        var ending = LicenseEvaluator.Evaluate(Now, Now, Cert(validUntil: Now.AddDays(2)), "m1", TestKeys.Pem);
        // With only two days of validity left the schedule no longer waits a week: six hours since
        // the third timestamp is due, five hours is not.
        Assert.True(LicenseSchedule.ShouldRefresh(Now, Now.AddDays(-1), Now.AddHours(-6), ending, true));
        Assert.False(LicenseSchedule.ShouldRefresh(Now, Now.AddDays(-1), Now.AddHours(-5), ending, true));
        var trial = new LicenseState(LicenseKind.Trial, 10);
        // With no previous runs in the trial, the refresh is due when the last argument is true
        // and not when it is false.
        Assert.True(LicenseSchedule.ShouldRefresh(Now, null, null, trial, true));
        Assert.False(LicenseSchedule.ShouldRefresh(Now, null, null, trial, false));
    }

    [Fact]
    public void InstallDateTakesTheEarlier()
    {
        // The earlier of the two stored dates wins; either may be null, and with both null Now is
        // used.
        Assert.Equal(Now.AddDays(-3), InstallDate.Resolve(Now.AddDays(-1), Now.AddDays(-3), Now));
        Assert.Equal(Now.AddDays(-1), InstallDate.Resolve(Now.AddDays(-1), null, Now));
        Assert.Equal(Now.AddDays(-2), InstallDate.Resolve(null, Now.AddDays(-2), Now));
        Assert.Equal(Now, InstallDate.Resolve(null, null, Now));
    }

    [Fact]
    public void TrustedManagerOnlyInTheRecordedFolderUnderProgramFiles()
    {
        const string pf = "/opt/pf";
        // The manager must sit directly in a folder one level below the program files root that
        // matches the recorded folder; an empty record skips that match, a trailing slash is
        // ignored, and a sibling root whose name merely starts with the root's name is refused.
        Assert.True(InstallLocation.IsTrustedManagerPath("/opt/pf/LanreZa/Manager.exe", pf, "/opt/pf/LanreZa/"));
        Assert.True(InstallLocation.IsTrustedManagerPath("/opt/pf/LanreZa/Manager.exe", pf, ""));
        Assert.False(InstallLocation.IsTrustedManagerPath("/opt/pf/LanreZa/sub/Manager.exe", pf, "/opt/pf/LanreZa"));
        Assert.False(InstallLocation.IsTrustedManagerPath("/opt/pfX/LanreZa/Manager.exe", pf, "/opt/pfX/LanreZa"));
        Assert.False(InstallLocation.IsTrustedManagerPath("/opt/pf/Manager.exe", pf, "/opt/pf"));
        Assert.False(InstallLocation.IsTrustedManagerPath("/tmp/Manager.exe", pf, "/opt/pf/LanreZa"));
    }

    [Fact]
    public void MachineIdIsNormalized()
    {
        Assert.Equal(MachineId.From(" ABC-def "), MachineId.From("abc-DEF"));
        // The input is trimmed and case-folded before hashing, and the id comes out as 32
        // characters.
        Assert.Equal(32, MachineId.From("x").Length);
    }
}

public class GuardSettingsTests
{
    [Fact]
    public void MigrateForcesListedProtocolsOnceAndFillsAll()
    {
        // Migrating version 1 settings forces Ftp back on while Rdp keeps its disabled state, and
        // every Protocol value gets an entry.
        var old = new GuardSettings { SettingsVersion = 1 };
        old.For(Protocol.Ftp).Enabled = false;
        old.For(Protocol.Rdp).Enabled = false;
        old.Migrate();
        Assert.True(old.For(Protocol.Ftp).Enabled);
        Assert.False(old.For(Protocol.Rdp).Enabled);
        Assert.Equal(Enum.GetValues<Protocol>().Length, old.Protocols.Count);
        // The first Migrate has moved the version on, so disabling Ftp again survives a second
        // Migrate.
        old.For(Protocol.Ftp).Enabled = false;
        old.Migrate();
        Assert.False(old.For(Protocol.Ftp).Enabled);
    }

    [Fact]
    public void RemoveUnsafeImportsDropsBroadBadAndNonHttps()
    {
        var s = new GuardSettings
        {
            Whitelist = ["10.0.0.0/8", "0.0.0.0/0", "junk"],
            CloudUrls = ["https://a.example/x", "http://b.example/y"],
        };
        // Each dropped entry is reported as its list name and value; the /8 stays, while the /0,
        // the unparsable entry and the plain http URL are removed.
        Assert.Equal(["whitelist 0.0.0.0/0", "whitelist junk", "cloud http://b.example/y"], s.RemoveUnsafeImports());
        Assert.Equal(["10.0.0.0/8"], s.Whitelist);
        Assert.Equal(["https://a.example/x"], s.CloudUrls);
    }
}
