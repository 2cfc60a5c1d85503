namespace LanreZa.Core.Ipc;

/// <summary>
/// Stable error codes shared across the IPC boundary. Each code is shown to the user in a
/// configuration UI with its localized text. The English fallbacks are embedded here so the
/// Desktop UI can show them without depending on any resource-file lookup in error paths.
/// </summary>
public static class ErrorCodes
{
    /// <summary>
    /// These values travel over the IPC as plain strings and key the English table and the
    /// satellite resources, so renaming a value breaks lookups on the other end.
    /// </summary>
    public const string InvalidIp            = "InvalidIp";
    public const string WhitelistedRange     = "WhitelistedRange";
    public const string InvalidMaxAttempts   = "InvalidMaxAttempts";
    public const string InvalidWindow        = "InvalidWindow";
    public const string InvalidBlockHours    = "InvalidBlockHours";
    public const string InvalidWhitelist     = "InvalidWhitelist";
    /// <summary>
    /// Takes no placeholder, so any args passed with it are dropped.
    /// </summary>
    public const string GeoNoCountries       = "GeoNoCountries";
    public const string InvalidUrl           = "InvalidUrl";
    public const string InvalidLogPath       = "InvalidLogPath";

    // License activation/restore
    public const string LicenseInvalidKey    = "LicenseInvalidKey";
    /// <summary>
    /// The license codes take no arguments; their texts have no placeholders.
    /// </summary>
    public const string LicenseSeatInUse     = "LicenseSeatInUse";
    public const string LicenseExpired       = "LicenseExpired";
    public const string LicenseSuspended     = "LicenseSuspended";
    public const string LicenseRevoked       = "LicenseRevoked";
    public const string LicenseNotActivated  = "LicenseNotActivated";
    public const string LicenseNetwork       = "LicenseNetwork";
    public const string LicenseBadResponse   = "LicenseBadResponse";

    // Updates (check / install)
    public const string UpdateNetwork         = "UpdateNetwork";
    public const string UpdateBadResponse     = "UpdateBadResponse";
    public const string UpdateBadFile         = "UpdateBadFile";
    public const string UpdateFailed          = "UpdateFailed";
    public const string UpdateNotAvailable    = "UpdateNotAvailable";

    /// <summary>English fallback text, keyed by error code. <c>{0}</c> etc. are format placeholders.</summary>
    public static readonly IReadOnlyDictionary<string, string> English = new Dictionary<string, string>
    {
        [InvalidIp]          = "Invalid IP address or CIDR: {0}",
        [WhitelistedRange]   = "{0} is in the whitelist.",
        [InvalidMaxAttempts] = "{0}: failed attempts must be 1-1000.",
        [InvalidWindow]      = "{0}: time window must be 1-10080 minutes.",
        [InvalidBlockHours]  = "{0}: block duration must be 0-87600 hours.",
        [InvalidWhitelist]   = "Invalid whitelist entries: {0}",
        [GeoNoCountries]     = "GeoIP: enter at least one allowed country.",
        [InvalidUrl]         = "Invalid URL: {0}",
        [InvalidLogPath]     = "{0}: invalid log path: {1}",

        [LicenseInvalidKey]   = "The license key is not valid.",
        [LicenseSeatInUse]    = "This key is already activated on another server. Deactivate it there first.",
        [LicenseExpired]      = "This license has expired. Renew it on lanreza.example.",
        [LicenseSuspended]    = "This license is suspended. Please contact us.",
        [LicenseRevoked]      = "This license is no longer valid.",
        [LicenseNotActivated] = "This server is no longer activated. Enter the key again.",
        [LicenseNetwork]      = "Could not reach lanreza.example. Check the internet connection and try again.",
        [LicenseBadResponse]  = "lanreza.example sent a license that could not be verified. The current license was kept.",

        [UpdateNetwork]         = "Could not check for updates. Check the internet connection.",
        [UpdateBadResponse]     = "The update information could not be verified, so it was ignored.",
        [UpdateBadFile]         = "The downloaded installer did not match the published checksum, so it was not installed.",
        [UpdateFailed]          = "Installing version {0} did not finish. It will be retried later.",
        [UpdateNotAvailable]    = "You already have the latest version.",
    };

    /// <summary>Formats an error code with its English fallback. The active locale's text is
    /// produced by the service through satellite resource files; this fallback only runs if
    /// that lookup fails.</summary>
    public static string Format(string code, string[] args)
    {
        // An unknown code becomes its own template, so a code with no English entry still yields
        // readable text instead of throwing.
        var template = English.GetValueOrDefault(code, code);
        // Placeholders must match the args: a template with {1} and only one arg throws
        // FormatException, while extra args are ignored.
        return string.Format(template, args);
    }
}

/// <summary>
/// An argument-validation failure carrying a stable <see cref="Code"/>. It derives from
/// <see cref="System.ArgumentException"/> on purpose: both ends of the IPC turn an
/// ArgumentException into an error response, so the payload code survives the wire. A non-
/// ArgumentException reaching the client would have its message stripped for safety, losing
/// the localized code text.
/// </summary>
public sealed class GuardException : System.ArgumentException
{
    public GuardException(string code, params string[] args) : base(ErrorCodes.Format(code, args))
    {
        Code = code;
        Args = args;
    }

    /// <summary>
    /// Carried to the client with the message so the UI can look up localized text by this key.
    /// </summary>
    public string Code { get; }
    /// <summary>
    /// Filled into the template's {0}, {1}, ... in order; InvalidLogPath needs two values.
    /// </summary>
    public string[] Args { get; }
}
