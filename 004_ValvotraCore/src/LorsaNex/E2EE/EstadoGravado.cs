/*
 * Persisted state as JSON, with fixed property names: this device's id and epoch, its pinned
 * entries and a mac string.
 */
using System.Text.Json.Serialization;

namespace LorsaNex.E2EE;

internal sealed record EstadoGravado(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("epoca")] uint Epoca,
    [property: JsonPropertyName("fixados")] MaterialGravado[] Fixados,
    [property: JsonPropertyName("mac")] string Mac);
