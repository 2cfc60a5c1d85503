/*
 * Turns IPC requests, responses, errors and events into JSON strings and back, each helper filling
 * one PipeMessage and serializing it with the shared JsonOpts options.
 */
using System.Text.Json;

namespace LanreZa.Core.Ipc;

/// <summary>Сериализация/десериализация сообщений IPC. Сервер и GUI пишут одинаково: общие опции JSON.</summary>
public static class PipeJson
{
    public static string Request(int id, string type, object? body = null) =>
        Write(new PipeMessage { Id = id, Type = type, Body = ToElement(body) });

    public static string Response(int id, object? body = null) =>
        Write(new PipeMessage { Id = id, Body = ToElement(body) });

    /// <summary>
    /// Errors set Ok to false and carry no Body.
    /// </summary>
    public static string Error(int id, string error, string? code = null, string[]? args = null) =>
        Write(new PipeMessage { Id = id, Ok = false, Error = error, ErrorCode = code, ErrorArgs = args });

    /// <summary>
    /// Events set IsEvent and leave Id at 0.
    /// </summary>
    public static string Event(string type, object? body = null) =>
        Write(new PipeMessage { IsEvent = true, Type = type, Body = ToElement(body) });

    /// <summary>
    /// Input that deserializes to null, such as the JSON literal null, throws instead of returning
    /// null.
    /// </summary>
    public static PipeMessage Parse(string line) =>
        JsonSerializer.Deserialize<PipeMessage>(line, JsonOpts.Options)
        ?? throw new JsonException("empty message");

    /// <summary>
    /// Serializes by the runtime type, so the actual DTO's properties are written rather than those
    /// of object.
    /// </summary>
    private static JsonElement? ToElement(object? body) =>
        body is null ? null : JsonSerializer.SerializeToElement(body, body.GetType(), JsonOpts.Options);

    private static string Write(PipeMessage m) => JsonSerializer.Serialize(m, JsonOpts.Options);
}
