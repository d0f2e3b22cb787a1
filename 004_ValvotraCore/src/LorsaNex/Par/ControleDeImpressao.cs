/*
 * Carries one print-control message between peers as a JSON object with fixed property names; a
 * single record holds the fields of every action, and unset fields keep zero, empty-string or
 * empty-array defaults rather than null.
 */
using System.Text.Json.Serialization;

namespace LorsaNex.Par;

// Mensagem de controle de impressão entre pares. `Origem` diz de que tipo é o pedido:
// 0 = pedido por chave (`Chave`, `TamanhoEsperado`); outro valor = pedido por oferta (`OfertaId`, `Sha256`).
internal sealed record ControleDeImpressao(byte Acao, byte Versao)
{
    internal const byte AcaoImpressoras = ImpressaoRemota.Acao.Impressoras;
    internal const byte AcaoEstado = ImpressaoRemota.Acao.Estado;

    /// <summary>
    /// The positional parameters Acao and Versao only seed these explicit init properties, so the
    /// compiler generates no others and with-expressions may still replace them.
    /// </summary>
    [JsonPropertyName("acao")]           public byte Acao          { get; init; } = Acao;
    [JsonPropertyName("versao")]         public byte Versao        { get; init; } = Versao;
    [JsonPropertyName("recusa")]         public byte Recusa        { get; init; }
    [JsonPropertyName("origem")]         public byte Origem        { get; init; }
    [JsonPropertyName("chave")]          public string Chave        { get; init; } = "";
    [JsonPropertyName("tamanhoEsperado")] public ulong TamanhoEsperado { get; init; }
    // Que impressoras o par oferece.
    [JsonPropertyName("lista")]          public IReadOnlyList<ImpressoraOferecida> Lista { get; init; } = Array.Empty<ImpressoraOferecida>();
    [JsonPropertyName("printId")]        public Guid PrintId       { get; init; }
    [JsonPropertyName("ofertaId")]       public Guid OfertaId      { get; init; }
    /// <summary>
    /// Sha256 and Lista are reference types, so record equality compares them by reference; two
    /// messages whose hash bytes sit in separate but identical arrays are unequal.
    /// </summary>
    [JsonPropertyName("sha256")]         public byte[] Sha256       { get; init; } = Array.Empty<byte>();
    [JsonPropertyName("impressora")]     public string Impressora   { get; init; } = "";
    [JsonPropertyName("copias")]         public ushort Copias       { get; init; }
    [JsonPropertyName("formato")]        public byte Formato        { get; init; }
    /// <summary>
    /// MaquinaDeEstadosDaImpressao.Coerente accepts a nonzero Erro only together with Estado 5.
    /// </summary>
    [JsonPropertyName("estado")]         public byte Estado        { get; init; }
    [JsonPropertyName("erro")]           public byte Erro          { get; init; }
    [JsonPropertyName("jobId")]          public uint JobId         { get; init; }
    [JsonPropertyName("motivo")]         public string Motivo       { get; init; } = "";
}
