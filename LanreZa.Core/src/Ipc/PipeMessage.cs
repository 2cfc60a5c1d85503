using System.Text.Json;

namespace LanreZa.Core.Ipc;

/// <summary>Статусы протокола в IPC: активен / выключен / недоступен (роль не установлена — серое + ⚠).</summary>
public enum ProtocolState { Active, Disabled, Unavailable }

/// <summary>Состояние обновления.</summary>
public enum UpdateState { Unknown, UpToDate, Available, Downloading, Installing, Failed }

/// <summary>Имена pipe.</summary>
public static class PipeNames
{
    /// <summary>
    /// Server and tray app must use the same constant; a mismatch means the client never connects.
    /// </summary>
    public const string Pipe = "LanreZa.Pipe";
    /// <summary>Dev-pipe: отдельное имя для режима разработки.</summary>
    public const string DevPipe = "LanreZa.Pipe.Dev";
}

/// <summary>Все типы сообщений IPC. Полезная нагрузка — DTO из LanreZa.Core.Ipc.</summary>
public static class PipeTypes
{
    /// <summary>
    /// These strings travel in Type and are matched by value, so renaming one breaks older peers on
    /// the other end.
    /// </summary>
    public const string GetStatus = "GetStatus";
    public const string GetBlocks = "GetBlocks";
    public const string GetIpDetail = "GetIpDetail"; // -> IpDetailDto
    public const string Unblock = "Unblock";
    public const string BlockManual = "BlockManual"; // Body ManualBlockDto
    public const string SetProtection = "SetProtection";
    public const string GetSettings = "GetSettings";
    public const string SaveSettings = "SaveSettings";
    public const string AddWhitelist = "AddWhitelist";
    public const string RemoveWhitelist = "RemoveWhitelist";
    public const string GetRecentAttempts = "GetRecentAttempts";
    public const string GetLicense = "GetLicense"; // -> LicenseDto
    public const string ActivateLicense = "ActivateLicense";
    public const string DeactivateLicense = "DeactivateLicense";
    public const string CheckUpdate = "CheckUpdate"; // -> UpdateDto
    public const string InstallUpdate = "InstallUpdate";
    // Events (Pipe -> GUI)
    public const string Blocked = "Blocked";
    public const string Unblocked = "Unblocked";
    public const string StatusChanged = "StatusChanged";
    /// <summary>GUI: запущен установщик обновления.</summary>
    public const string UpdateInstalling = "UpdateInstalling";
}

/// <summary>Единый формат сообщения IPC: {"Id":1,"Type":"GetStatus","Body":{...}} → {"Id":1,"Ok":true,"Body":{...}}.</summary>
public sealed class PipeMessage
{
    /// <summary>Номер запроса; у событий не задаётся.</summary>
    public int Id { get; set; }
    /// <summary>Имя запроса (<see cref="PipeTypes"/>) или тип события.</summary>
    public string? Type { get; set; }
    /// <summary>Успех ответа.</summary>
    public bool Ok { get; set; } = true;
    /// <summary>Текст ошибки; null — ошибки нет.</summary>
    public string? Error { get; set; }
    /// <summary>Стабильный код ошибки IPC; клиент локализует.</summary>
    public string? ErrorCode { get; set; }
    /// <summary>Плейсхолдеры кода ошибки.</summary>
    public string[]? ErrorArgs { get; set; }
    /// <summary>true — push-событие без запроса.</summary>
    public bool IsEvent { get; set; }
    /// <summary>Тело: запрос / ответ / событие. Трактуется по Id и Type.</summary>
    public JsonElement? Body { get; set; }

    /// <summary>Обёртка десериализации <see cref="Body"/> в DTO.</summary>
    public T? BodyAs<T>()
    {
        // Body null, JSON null or an unset element all give default(T), so a missing payload never
        // reaches the deserializer.
        if (Body is not { ValueKind: not JsonValueKind.Null and not JsonValueKind.Undefined } el)
            return default;
        // Uses the shared JsonOpts options so property naming matches what PipeJson wrote on the
        // other side.
        return JsonSerializer.Deserialize<T>(el, JsonOpts.Options);
    }
}
