/*
 * Defines the shared enumerations for where a block came from, what state the license is in and
 * which protocols can be protected.
 */
namespace LanreZa.Core;

/// <summary>Источник блокировки.</summary>
public enum BlockSource { Local, Cloud, GeoIP }

/// <summary>Состояние лицензии.</summary>
public enum LicenseKind { Trial, Licensed, TrialExpired, LicenseExpired, OfflineTooLong, Invalid }

/// <summary>Защищаемые протоколы.</summary>
public enum Protocol
{
    Rdp,
    Ftp,
    Http,
    Imap,
    Pop3,
    Smtp,
    MySql,
    MsSql,
    Sip,
    OpenSsh,
    AspNetWebForms,
    RdWeb,
    MsVpn
}
