namespace LorsaNex.Ipc;

[global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(global::System.Text.Json.Serialization.JsonSerializerDefaults.General, PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LorsaNex.Ipc.AgentRequest))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LorsaNex.Ipc.AgentResponse))]
internal sealed partial class AgentJson : global::System.Text.Json.Serialization.JsonSerializerContext
{
}
