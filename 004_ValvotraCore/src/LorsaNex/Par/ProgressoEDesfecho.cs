/*
 * Immutable records carry a transfer's progress snapshot and its outcome, which is one of four
 * nested record cases that callers can pattern-match on.
 */
namespace LorsaNex.Par;

/// <summary>
/// Optional members default to zero, null, Negociando and false when omitted.
/// </summary>
internal sealed record ProgressoDaTransferencia(
    System.Guid TransferId,
    long Recebidos,
    long Totais,
    string Nome,
    System.TimeSpan Decorrido = default,
    long? BytesPorSegundo = null,
    CaminhoDoPar Caminho = CaminhoDoPar.Negociando,
    bool InicioRecebido = false);

internal abstract record DesfechoDaTransferencia
{
    internal sealed record Recebido(
        string Caminho,
        string Nome,
        long Tamanho,
        string Sha256,
        System.TimeSpan Duracao = default,
        long? BytesPorSegundo = null,
        CaminhoDoPar Rota = CaminhoDoPar.Negociando) : DesfechoDaTransferencia;

    internal sealed record Recusado(CodigoDeErroDeArquivo Codigo) : DesfechoDaTransferencia;

    internal sealed record Falhou(string Motivo) : DesfechoDaTransferencia;

    /// <summary>
    /// Having no fields, every Cancelado instance compares equal under record value equality.
    /// </summary>
    internal sealed record Cancelado : DesfechoDaTransferencia;
}
