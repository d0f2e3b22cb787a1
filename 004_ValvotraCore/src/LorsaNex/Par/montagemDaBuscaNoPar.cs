namespace LorsaNex.Par;

// Monta, no par direto, um buscar/resposta de catálogo que chega em vários quadros
// entregues um a um, confirmados contra o sid esperado, todos com o mesmo
// `messageId` e carimbo de `chunk`/`total`. Nada é entregue antes de fechar a
// mensagem inteira.

/// <summary>
/// Monta um buscar/resposta de catálogo em quadros entregues um a um por
/// <c>Receber</c> — a mensagem começa sempre pelo chunk 0, que fixa o tipo e o
/// <c>Total</c>. Recusa na hora: sid de outro par, mensagem nova que não começa no
/// chunk 0, chunk repetido/fora de ordem, total que muda no meio, mensagem grande
/// demais. Devolve a mensagem só quando TODOS os <c>Total</c> pedaços chegaram na ordem.
/// </summary>
internal sealed class MontagemDaBuscaNoPar
{
    public MontagemDaBuscaNoPar(Guid sidEsperado)
    {
        Sid = sidEsperado;
        _tipo = TipoDeQuadroDeBusca.Pedido;
        _acumulado = new List<byte>();
    }

    private readonly List<byte> _acumulado;
    private Guid Sid;
    private Guid? _messageId;
    private TipoDeQuadroDeBusca _tipo;
    private uint _total;
    private uint _proximo;

    /// <summary>
    /// Descarta o que já entrou e volta ao estado inicial.
    /// </summary>
    internal void Descartar()
    {
        _messageId = null;
        _total = 0;
        _proximo = 0;
        _acumulado.Clear();
    }

    internal ResultadoDaMontagemDaBusca Receber(QuadroDeBuscaNoPar quadro, ReadOnlySpan<byte> corpo)
    {
        // A frame from another sid also drops any half-built message, so the sender must start
        // again from chunk 0.
        if (quadro.Sid != Sid)
        {
            Descartar();
            return Recusa(MotivoDeRecusaNoPar.SidInesperado);
        }

        // This is also true on the first frame, when no message is open. A new messageId abandons
        // whatever was accumulating.
        if (_messageId != quadro.MessageId)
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
        }
        else if (quadro.Total != _total)
        {
            Descartar();
            return Recusa(MotivoDeRecusaNoPar.TotalMudou);
        }
        // After a fresh start _proximo is 0, so only chunk 0 passes here, and later chunks must
        // arrive strictly in order.
        if (quadro.Chunk != _proximo)
        {
            Descartar();
            return Recusa(MotivoDeRecusaNoPar.ForaDeSequencia);
        }
        // This is checked before appending, so the buffer never holds more than 4183040 bytes.
        // Crossing the limit drops the whole message.
        if (_acumulado.Count + corpo.Length > 4183040)
        {
            Descartar();
            return Recusa(MotivoDeRecusaNoPar.GrandeDemais);
        }

        _acumulado.AddRange(corpo.ToArray());
        _proximo++;
        if (_proximo != _total)
            return new ResultadoDaMontagemDaBusca(DesfechoDaMontagemNoPar.Incompleta, _tipo, default, _proximo, _total, MotivoDeRecusaNoPar.Nenhum);
        // Copy the bytes, type and total out first, because Descartar clears the list and resets
        // the state.
        byte[] corpoFinal = _acumulado.ToArray();
        TipoDeQuadroDeBusca tipoFinal = _tipo;
        uint totalFinal = _total;
        Descartar();
        return new ResultadoDaMontagemDaBusca(DesfechoDaMontagemNoPar.Completa, tipoFinal, corpoFinal, totalFinal, totalFinal, MotivoDeRecusaNoPar.Nenhum);
    }

    private static ResultadoDaMontagemDaBusca Recusa(MotivoDeRecusaNoPar motivo) =>
        new(DesfechoDaMontagemNoPar.Recusada, TipoDeQuadroDeBusca.Pedido, null, 0, 0, motivo);
}
