using System.Text.Json.Serialization;

namespace LorsaNex.Explorar
{
    /// <summary>
    /// JsonSerializerContext de codegen para os pedidos, respostas e itens do Explorar.
    /// </summary>
    [JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonSerializable(typeof(PedidoDeExplorar))]
    [JsonSerializable(typeof(RespostaDeExplorar))]
    [JsonSerializable(typeof(ItemDoExplorar))]
    internal sealed partial class ExplorarJson : JsonSerializerContext
    {
    }
}
