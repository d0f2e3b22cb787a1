using System.Text.Json.Serialization;

namespace LorsaNex.Conta;

// Corpo do pedido de registro — nomes das colunas da tabela `aparelhos`, em snake_case.
internal sealed record AparelhoParaGravar(
    [property: JsonPropertyName("valvotra_id")] Guid ValvotraId,
    [property: JsonPropertyName("nome")] string Nome,
    [property: JsonPropertyName("plataforma")] string Plataforma);
