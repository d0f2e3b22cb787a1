using System.Text.Json.Serialization;

namespace LorsaNex.Conta;

/// <summary>Um aparelho no corpo enviado para gravação no registro.</summary>
/// <param name="ValvotraId">Identidade do aparelho no app.</param>
public sealed record AparelhoParaGravar(
    [property: JsonPropertyName("valvotra_id")] Guid ValvotraId,
    [property: JsonPropertyName("nome")] string Nome,
    [property: JsonPropertyName("plataforma")] string Plataforma);

/// <summary>Um aparelho lido do registro, serializado por
/// RegistroJson.AparelhoLido (campos em snake_case).</summary>
/// <param name="Apelido">Opcional: nome amigável do aparelho; null quando
/// ausente.</param>
public sealed record AparelhoLido(
    [property: JsonPropertyName("valvotra_id")] Guid ValvotraId,
    [property: JsonPropertyName("nome")] string Nome,
    [property: JsonPropertyName("apelido")] string? Apelido,
    [property: JsonPropertyName("plataforma")] string Plataforma,
    [property: JsonPropertyName("criado_em")] DateTimeOffset? CriadoEm,
    [property: JsonPropertyName("visto_em")] DateTimeOffset? VistoEm,
    [property: JsonPropertyName("chave_publica")] string? ChavePublica = null,
    [property: JsonPropertyName("epoca")] long? Epoca = null);

/// <summary>Corpo do pedido de apelido de um aparelho.</summary>
/// <param name="Apelido">Sempre escrito no JSON, também quando null.</param>
public sealed record ApelidoParaGravar(
    [property: JsonPropertyName("apelido")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    string? Apelido);
