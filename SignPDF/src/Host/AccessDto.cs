using System.Text.Json.Serialization;

namespace SignPDF.Host;

/// <summary>
/// Snapshot de la sesion de acceso. Nombres planos en snake_case.
/// Accounts = las cuentas del equipo; Remembered = las recordadas.
/// </summary>
internal sealed record AccessDto(
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("busy")] bool Busy,
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("plan")] string Plan,
    [property: JsonPropertyName("plan_name")] string PlanName,
    [property: JsonPropertyName("expires_iso")] string ExpiresIso,
    [property: JsonPropertyName("website")] string Website,
    [property: JsonPropertyName("finishing")] bool Finishing,
    [property: JsonPropertyName("photo")] string Photo,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("accounts")] AccountItemDto[] Accounts,
    [property: JsonPropertyName("remembered")] AccountItemDto[] Remembered);

/// <summary>Una fila de cuenta.</summary>
internal sealed record AccountItemDto(
    [property: JsonPropertyName("uid")] string Uid,
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("photo")] string Photo,
    [property: JsonPropertyName("current")] bool Current);
