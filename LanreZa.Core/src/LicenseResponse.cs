namespace LanreZa.Core;

/// <summary>Wire shape of the license API.</summary>
public sealed record LicenseApiResponse(bool Ok, string? Certificate, string? Error, string? Hostname);

/// <summary>What a license fetch should do to the certificate store.</summary>
public sealed record LicenseOutcome(string? Certificate, bool ClearCertificate, string? ErrorCode, string[]? Args = null);

public static class LicenseResponse
{
    /// <summary>Maps a transport result to a store action: a certificate on success, otherwise an error
    /// resource id and whether the stored certificate must be cleared.</summary>
    public static LicenseOutcome Map(LicenseApiResponse? r)
    {
        // Ok without a certificate falls through to the error mapping and, with no known error,
        // becomes LicenseNetwork.
        if (r is { Ok: true, Certificate: { } cert })
            return new LicenseOutcome(cert, false, null);
        // Only key-level rejections clear the stored certificate; seat conflicts, expiry and
        // unknown or network errors keep it.
        return r?.Error switch
        {
            "seat_in_use" => new LicenseOutcome(null, false, "LicenseSeatInUse"),
            "invalid_key" => new LicenseOutcome(null, true, "LicenseInvalidKey"),
            "suspended" => new LicenseOutcome(null, true, "LicenseSuspended"),
            "revoked" => new LicenseOutcome(null, true, "LicenseRevoked"),
            "not_activated" => new LicenseOutcome(null, true, "LicenseNotActivated"),
            "expired" => new LicenseOutcome(null, false, "LicenseExpired"),
            _ => new LicenseOutcome(null, false, "LicenseNetwork"),
        };
    }

    /// <summary>A returned certificate must verify and name this machine before it is accepted;
    /// otherwise the outcome becomes an error.</summary>
    public static LicenseOutcome Accept(LicenseOutcome o, string machine, string? publicKeyPem = null) =>
        o.Certificate is not null && !MachineMatches(o.Certificate, machine, publicKeyPem)
            ? new LicenseOutcome(null, false, "LicenseBadResponse") : o;

    /// <summary>
    /// Machine ids compare ordinally, matching the lower-case hex from MachineId.
    /// </summary>
    private static bool MachineMatches(string cert, string machine, string? publicKeyPem) =>
        LicenseCertificate.Verify(cert, publicKeyPem) is { } p
            && string.Equals(p.Machine, machine, StringComparison.Ordinal);
}
