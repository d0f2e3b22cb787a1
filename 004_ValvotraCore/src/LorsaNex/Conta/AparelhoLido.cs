using System;
using System.Text.Json.Serialization;

namespace LorsaNex.Conta;

// Aparelho agrupado debaixo da conta, tal como vem lido do servico.

internal sealed record AparelhoLido(
    [property: JsonPropertyName("valvotra_id")] Guid ValvotraId,
    [property: JsonPropertyName("nome")] string? Nome,
    [property: JsonPropertyName("apelido")] string? Apelido,
    [property: JsonPropertyName("plataforma")] string? Plataforma,
    [property: JsonPropertyName("criado_em")] DateTimeOffset? CriadoEm,
    [property: JsonPropertyName("visto_em")] DateTimeOffset? VistoEm,
    [property: JsonPropertyName("chave_publica")] string? ChavePublica = null,
    [property: JsonPropertyName("epoca")] long? Epoca = null);

// Mais dois registros pequenos: o material para publicar a chave do proprio
// aparelho e o corpo para dar um apelido proprio dentro do circulo.

internal sealed record MaterialParaPublicar(
    [property: JsonPropertyName("chave_publica")] string ChavePublica,
    [property: JsonPropertyName("epoca")] uint Epoca);

/// <summary>
/// The per-property Never condition overrides any serializer-wide rule that skips nulls, so a null
/// Apelido is written as "apelido": null instead of the key being left out of the body.
/// </summary>
internal sealed record ApelidoParaGravar(
    [property: JsonPropertyName("apelido")]
    // O campo vai sempre no JSON, tambem quando o apelido e nulo.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] string? Apelido);
