using System.Text.Json.Serialization;

namespace LorsaNex.E2EE;

/// <summary>O que o iPhone diz na busca de Valvotra 2.0 (fase sessao, evento busca).</summary>
public sealed record PedidoPrivado(
    [property: JsonPropertyName("query")] string Query,
    [property: JsonPropertyName("limit")] int Limit = 50,
    [property: JsonPropertyName("visual")] bool Visual = false,
    [property: JsonPropertyName("filtro"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Filtro = null,
    [property: JsonPropertyName("visualApos"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? VisualApos = null,
    // Consulta aberta no pedido para paginar no cursor certo (paginar.md).
    [property: JsonPropertyName("consultaEm"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? ConsultaEm = null);

/// <summary>Um pedaço achado pela busca do host, como vai (cifrado) pro iPhone.</summary>
public sealed record ResultadoPrivado(
    [property: JsonPropertyName("titulo")] string Titulo,
    [property: JsonPropertyName("caminho")] string Caminho,
    [property: JsonPropertyName("pasta")] string Pasta,
    [property: JsonPropertyName("trecho")] string Trecho,
    [property: JsonPropertyName("achadoEm")] string AchadoEm,
    [property: JsonPropertyName("localizacao")] string? Localizacao = null,
    [property: JsonPropertyName("miniaturaId")] string? MiniaturaId = null,
    // Chave de navegação estável (navegacao_sem_clique.md): "body:{arquivo_id}" / "pdf:{sha}:{pag}"
    // (ou "body:caminho:{nc}" sem id). A assinatura INFORMATIVA (detectar div apagada pelo iPhone),
    // nunca decide nada sozinha. As duas opcionais: campo novo não quebra par antigo.
    [property: JsonPropertyName("chave")] string? Chave = null,
    [property: JsonPropertyName("assinatura")] string? Assinatura = null);
