using System.Text.Json.Serialization;

namespace LorsaNex.E2EE;

/// <summary>
/// Shape gravado em disco: { id, chave, epoca }. Sem
/// versionamento no campo.
/// Record imutável com `init`.
/// </summary>
internal sealed record MaterialGravado(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("chave")] string Chave,
    [property: JsonPropertyName("epoca")] uint Epoca);
