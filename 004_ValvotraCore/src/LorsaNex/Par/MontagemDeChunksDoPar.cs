namespace LorsaNex.Par;

/// <summary>O que <see cref="MontagemDeChunksDoPar.Receber"/> decidiu com um quadro de catálogo.</summary>
internal readonly record struct ResultadoDaMontagemNoPar(
    DesfechoDaMontagemNoPar Desfecho,
    TipoDeQuadroDeCatalogo Tipo,
    byte[]? Corpo,
    uint Recebidos,
    uint Total,
    MotivoDeRecusaNoPar Motivo);

/// <summary>
/// Recompõe um pedido ou uma resposta que o vizinho mandou em <b>vários</b> quadros
/// de catálogo.
///
/// Um quadro torto não fecha nada: a mensagem pela metade é <b>descartada</b> e o
/// quadro é recusado com o motivo.  O que fazer depois é decisão do chamador, não
/// daqui.
///
/// Uma mensagem por vez, em sequência, sem fila.
/// </summary>
internal sealed class MontagemDeChunksDoPar
{
    /// <summary>
    /// A frame with any other sid drops whatever was half built.
    /// </summary>
    private readonly Guid _sidEsperado;

    private Guid? _messageId;
    private uint _total;
    private uint _proximo;
    private TipoDeQuadroDeCatalogo _tipo = TipoDeQuadroDeCatalogo.Pedido;

    internal MontagemDeChunksDoPar(Guid sidEsperado) => _sidEsperado = sidEsperado;

    /// <summary>Quantos bytes da mensagem que está chegando já ficaram guardados.</summary>
    internal int BytesGuardados => _acumulado.Count;
    private readonly List<byte> _acumulado = [];

    /// <summary>Zera o que havia pela metade — chamar ao trocar de vizinho ou ao recomeçar um loop.</summary>
    internal void Descartar()
    {
        _messageId = null;
        _total = 0;
        _proximo = 0;
        _acumulado.Clear();
    }

    internal ResultadoDaMontagemNoPar Receber(QuadroDeCatalogoNoPar quadro, ReadOnlySpan<byte> corpo)
    {
        if (quadro.Sid != _sidEsperado)
        {
            Descartar();
            return Recusa(MotivoDeRecusaNoPar.SidInesperado);
        }

        // A new MessageId starting at chunk 0 silently replaces an unfinished message; only a new
        // one starting mid-way is refused.
        if (_messageId is null || _messageId != quadro.MessageId)
        {
            if (quadro.Chunk != 0)
            {
                Descartar();
                return Recusa(MotivoDeRecusaNoPar.ComecoNoMeio);
            }

            Descartar();
            _messageId = quadro.MessageId;
            _tipo = quadro.Tipo;
            _total = quadro.Total;
            _proximo = 0;
        }
        else if (quadro.Total != _total)
        {
            Descartar();
            return Recusa(MotivoDeRecusaNoPar.TotalMudou);
        }

        if (quadro.Chunk != _proximo)
        {
            Descartar();
            return Recusa(MotivoDeRecusaNoPar.ForaDeSequencia);
        }

        // Checked before appending, so the buffer never holds more than 1_045_760 bytes.
        if (_acumulado.Count + corpo.Length > 1_045_760)
        {
            Descartar();
            return Recusa(MotivoDeRecusaNoPar.GrandeDemais);
        }

        _acumulado.AddRange(corpo);
        // _proximo counts accepted chunks, which is what Recebidos reports.
        _proximo++;

        if (_proximo != _total)
        {
            return new ResultadoDaMontagemNoPar(
                DesfechoDaMontagemNoPar.Incompleta, _tipo, null, _proximo, _total, MotivoDeRecusaNoPar.Nenhum);
        }

        // Copied before Descartar clears the list, so the returned body stays intact.
        var completa = _acumulado.ToArray();
        var tipo = _tipo;
        var total = _total;
        Descartar();
        return new ResultadoDaMontagemNoPar(
            DesfechoDaMontagemNoPar.Completa, tipo, completa, total, total, MotivoDeRecusaNoPar.Nenhum);
    }

    /// <summary>
    /// A refusal always reports Pedido and zero counts; only Motivo carries information.
    /// </summary>
    private ResultadoDaMontagemNoPar Recusa(MotivoDeRecusaNoPar motivo) => new(
        DesfechoDaMontagemNoPar.Recusada, TipoDeQuadroDeCatalogo.Pedido, null, 0, 0, motivo);
}

/// <summary>
/// Os prazos que fazem uma negociação não pendurar nem roer memória para sempre.
/// </summary>
internal static class PrazosDaNegociacao
{
    /// <summary>Prazo total de uma negociação.</summary>
    internal static readonly TimeSpan Total = TimeSpan.FromSeconds(30);

    /// <summary>Por quanto tempo a conversa fica à espera do que ainda falta.</summary>
    internal static readonly TimeSpan Retencao = TimeSpan.FromSeconds(60);
}
