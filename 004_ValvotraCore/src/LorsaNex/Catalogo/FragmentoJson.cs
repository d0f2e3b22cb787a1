using System.Text.Json.Serialization;

namespace LorsaNex.Catalogo;

/// <summary>
/// Contexto de geracao de codigo para os contratos de catalogo que cruzam este processo
/// como texto: o envelope (<see cref="FragmentoDoCatalogo"/>) e o payload interno
/// (<see cref="PayloadDoCatalogo"/> e seus <see cref="LoteNoFio"/>/<see cref="AlteracaoNoFio"/>
/// aninhados).
/// </summary>
/// <remarks>
/// Gerado em tempo de compilacao, sem reflexao. Os nomes JSON vem dos atributos
/// <c>JsonPropertyName</c> dos proprios contratos.
/// </remarks>
[JsonSerializable(typeof(PayloadDoCatalogo))]
[JsonSerializable(typeof(FragmentoDoCatalogo))]
internal sealed partial class FragmentoJson : JsonSerializerContext;
