/*
 * Request and response records for agent messages, serialized through a source-generated JSON
 * context that uses camelCase property names and omits null members.
 */
using System.Text.Json.Serialization;
using LorsaNex.Indexing;

namespace LorsaNex.Ipc;

public sealed record AgentRequest(
	string Id,
	string Type,
	IReadOnlyDictionary<string, string?>? Payload = null
);

/// <summary>
/// Error and Payload default to null, so the context leaves them out of the written JSON unless
/// they are set.
/// </summary>
public sealed record AgentResponse(
	string Id,
	bool Ok,
	string Type,
	IReadOnlyDictionary<string, string?>? Payload = null,
	string? Error = null
);

[JsonSerializable(typeof(AgentRequest))]
[JsonSerializable(typeof(AgentResponse))]
[JsonSourceGenerationOptions(
	PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
	DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
)]
internal sealed partial class AgentJson : JsonSerializerContext
{
}
