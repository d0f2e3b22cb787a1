using System.Text.Json.Serialization;

namespace LorsaNex.Relay;

// Serializador gerado da busca remota (pedido, resposta e resultado no fio).
[JsonSerializable(typeof(PedidoDeBusca))]
[JsonSerializable(typeof(RespostaDeBusca))]
[JsonSerializable(typeof(ResultadoRemoto))]
[JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
internal sealed partial class BuscaRemotaJson : JsonSerializerContext
{
}
