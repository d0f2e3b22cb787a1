using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace LorsaNex.E2EE;

// As formas do que atravessa o fio. A sessão é isto que viaja selado no corpo de um PedidoPrivado:
// o correio nem chega a ver a palavra visual, a forma nem o nome delas (MODELO §3.4.4).
//
// Estes caminhos não são os do Valvotra.Contratos de propósito: o correio existe de lado a lado e
// não pode desembrulhar nada, nem para ver se o conteúdo faz sentido para o outro (VALVOTRA_E2EE §3.5).

/// <summary>Um pedido saído do correio, já aberto por quem o recebeu.</summary>
public abstract record Aberto
{
    public sealed record Pedido(PedidoPrivado Corpo, string Sid) : Aberto;
    public sealed record Resposta(RespostaPrivada Corpo, string Sid) : Aberto;

    /// <summary>
    /// Explorar and Listagem keep their body as raw bytes, unlike Pedido and Resposta, which carry
    /// typed bodies.
    /// </summary>
    public sealed record Explorar(byte[] Corpo, string Sid) : Aberto;
    public sealed record Listagem(byte[] Corpo, string Sid) : Aberto;
}

/// <summary>
/// Truncado is JsonRequired, so deserializing JSON without "truncado" throws despite the default of
/// false; that default only applies when the record is built in code.
/// </summary>
public sealed record RespostaPrivada(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("resultados")] IReadOnlyList<ResultadoPrivado> Resultados,
    [property: JsonRequired, JsonPropertyName("truncado")] bool Truncado = false,
    [property: JsonPropertyName("erro")] string? Erro = null,
    [property: JsonPropertyName("visualExecutada")] bool? VisualExecutada = null,
    [property: JsonPropertyName("visualMotivo")] string? VisualMotivo = null,
    [property: JsonPropertyName("visualHaMais")] bool? VisualHaMais = null,
    [property: JsonPropertyName("visualCursor")] string? VisualCursor = null);
