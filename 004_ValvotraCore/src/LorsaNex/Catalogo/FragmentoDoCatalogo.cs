using System.Text.Json.Serialization;

namespace LorsaNex.Catalogo;

/// <summary>
/// Um fragmento de plano de catalogo recebido de um contato. Todos os fragmentos de um
/// mesmo plano compartilham o mesmo <see cref="RequestId"/>.
/// </summary>
/// <remarks>
/// <c>nonce</c> e <c>dados</c> sao strings opacas (base64) que este tipo apenas carrega.
/// <see cref="Dados"/> leva o <c>PayloadDoCatalogo</c>. <see cref="BytesDoClaro"/> e
/// <see cref="Geracao"/> sao metadados do plano gravados no envelope.
/// </remarks>
/// <param name="RequestId">
/// O par (<c>from</c>, <c>request_id</c>) e a chave de deduplicacao dos fragmentos.
/// </param>
public sealed record FragmentoDoCatalogo(
    [property: JsonPropertyName("request_id")]   string   RequestId,
    [property: JsonPropertyName("from")]         string   From,
    [property: JsonPropertyName("status")]       string   Status,
    [property: JsonPropertyName("versao_final")] long     VersaoFinal,
    [property: JsonPropertyName("n")]            int      Indice,
    [property: JsonPropertyName("total")]        int      Total,
    [property: JsonPropertyName("nonce")]        string   Nonce,
    [property: JsonPropertyName("dados")]        string   Dados,
    [property: JsonPropertyName("claro")]        int      BytesDoClaro = 0,
    [property: JsonPropertyName("ger")]          string   Geracao      = "");
