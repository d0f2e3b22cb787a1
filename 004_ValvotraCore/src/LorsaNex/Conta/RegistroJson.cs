using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorsaNex.Conta;

/// <summary>
/// Registro de serialização com source generation para o subsistema Registro,
/// cobrindo os tipos de contrato (<see cref="AparelhoParaGravar"/>,
/// <see cref="AparelhoLido"/>, <see cref="ApelidoParaGravar"/>) e
/// <see cref="MaterialParaPublicar"/>. Campos null não são escritos.
/// </summary>
[JsonSerializable(typeof(Dictionary<string, string>))]
[JsonSerializable(typeof(AparelhoParaGravar[]))]
[JsonSerializable(typeof(AparelhoLido[]))]
[JsonSerializable(typeof(ApelidoParaGravar))]
[JsonSerializable(typeof(MaterialParaPublicar))]
[JsonSourceGenerationOptions(
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
)]
internal sealed partial class RegistroJson : JsonSerializerContext
{
}
