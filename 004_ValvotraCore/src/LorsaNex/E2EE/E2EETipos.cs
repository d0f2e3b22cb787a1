/*
 * Defines the saved-state records with short JSON names, plus a compact source-generated
 * serializer context for EstadoGravado, which also covers MaterialGravado through its Fixados
 * array.
 */
using System.Text.Json.Serialization;

namespace LorsaNex.E2EE;

/// <summary>
/// Each entry carries its own epoch, separate from the state's epoch.
/// </summary>
public record MaterialGravado(
    [property: JsonPropertyName("id")]    string Id,
    [property: JsonPropertyName("chave")] string Chave,
    [property: JsonPropertyName("epoca")] uint   Epoca);

public record EstadoGravado(
    [property: JsonPropertyName("id")]      string            Id,
    [property: JsonPropertyName("epoca")]   uint              Epoca,
    [property: JsonPropertyName("fixados")] MaterialGravado[] Fixados,
    [property: JsonPropertyName("mac")]     string            Mac);

[JsonSourceGenerationOptions(WriteIndented = false)]
[JsonSerializable(typeof(EstadoGravado))]
internal sealed partial class E2EEJson : JsonSerializerContext;
