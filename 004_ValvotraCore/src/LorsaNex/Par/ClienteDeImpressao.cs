using System.Globalization;

namespace LorsaNex.Par;

/// <summary>
/// O lado do ATOR (emissor). Consulta o aparelho e espera o tipo 26 que responde PELO MESMO correlation_id —
/// quem responde é nomeado (impressoraid, manifesto 5.7.1)
/// </summary>
internal sealed class ClienteDeImpressao
{
    private readonly Action<string>? _registrar;

    /// <summary>
    /// With no logger, requests run silently.
    /// </summary>
    internal ClienteDeImpressao(Action<string>? registrar = null) => _registrar = registrar;

    /// <summary>
    /// Quanto se espera o 26 antes de anunciar que o aparelho não respondeu (§8, 5.7.1).
    /// </summary>
    internal static TimeSpan PrazoDaConsulta { get; set; } = TimeSpan.FromSeconds(10);

    /// <summary>
    /// These timeouts are static and settable, so a change affects every instance and every later
    /// request.
    /// </summary>
    internal static TimeSpan PrazoDaReserva { get; set; } = TimeSpan.FromSeconds(30);

    internal static TimeSpan PrazoDoEstado { get; set; } = TimeSpan.FromSeconds(120);

    internal async Task<ControleDeImpressao?> ConsultarAsync(
        ImpressaoNoPar sessao, CancellationToken cancelar = default)
    {
        // A fresh correlation is used for each query. Both NaoEnviada and SemResposta collapse to
        // null here, so callers cannot tell them apart.
        var r = await ConsultarAsync(sessao, Guid.NewGuid(), PrazoDaConsulta, cancelar).ConfigureAwait(false);
        return r.Resposta;
    }

    internal async Task<ResultadoDaConsulta> ConsultarAsync(
        ImpressaoNoPar sessao, Guid correlacao, TimeSpan prazo, CancellationToken cancelar = default)
    {
        // The reply id is prepared before sending; if the send fails, the preparation is undone so
        // nothing is left waiting on this correlation.
        sessao.PrepararConsulta(correlacao);
        if (!sessao.Consultar(correlacao))
        {
            sessao.EsquecerEspera(correlacao);
            return new ResultadoDaConsulta(SituacaoDaConsulta.NaoEnviada, null);
        }

        var resposta = await sessao.EsperarImpressorasAsync(correlacao, prazo, cancelar).ConfigureAwait(false);
        return resposta is null
            ? new ResultadoDaConsulta(SituacaoDaConsulta.SemResposta, null)
            : new ResultadoDaConsulta(SituacaoDaConsulta.Respondida, resposta);
    }

    /// <summary>
    /// Desfecho de um pedido vivo: o que o aparelho anunciou ao estado 4, ou o que impede de saber. Nunca
    /// simula o sucesso que não houve (disciplina 6.10).
    /// </summary>
    internal sealed record Desfecho(bool Respondeu, byte Estado, byte Erro, uint JobId, string Motivo)
    {
        /// <summary>
        /// Respondeu is false, so EntregueAFila is always false here, whatever the state value.
        /// </summary>
        internal static Desfecho SemResposta(string motivo)
            => new(false, 7, 0, 0, motivo);

        internal static Desfecho De(ControleDeImpressao c) => new(true, c.Estado, c.Erro, c.JobId, c.Motivo);

        /// <summary>
        /// Entregue é SÓ o estado 4 — nunca equiparar a 2 (encaminhado) nem a 3 (aceito).
        /// </summary>
        internal bool EntregueAFila => Respondeu && Estado == 4;
    }

    /// <summary>
    /// O pedido local (tipo 31): o aparelho abre o arquivo pelo caminho dele. Não cabe num aparelho sem
    /// sistema de arquivos (§11).
    /// </summary>
    internal async Task<Desfecho> ImprimirLocalAsync(
        ImpressaoNoPar sessao, Guid printId, string chave, ulong tamanhoEsperado,
        string impressora, ushort copias, byte formato, CancellationToken cancelar = default)
    {
        var quadro = ImpressaoRemota.ImprimirLocal(printId, chave, tamanhoEsperado, impressora, copias, formato);
        if (!sessao.PedirImpressao(printId, quadro))
        {
            sessao.EsquecerEspera(printId);
            return Desfecho.SemResposta("o aparelho não está alcançável");
        }

        // The [..8] keeps the first 8 characters of the default Guid text. For example,
        // "3f2a9c1e-..." is logged as "3f2a9c1e".
        _registrar?.Invoke(string.Create(CultureInfo.InvariantCulture,
            $"IMPRESSAO — pedido local {printId.ToString()[..8]} para {impressora}, {copias} cópia(s)."));

        return await AguardarDesfechoAsync(sessao, printId, cancelar).ConfigureAwait(false);
    }

    /// <summary>
    /// O pedido com transferência (tipos 28/16/13...). O arquivo vai antes de qualquer quadro de impressão
    /// — por isso alcançável é pré-requisito, não detalhe. Caminho inalcançável entrega NADA (6.12).
    /// </summary>
    internal async Task<Desfecho> ImprimirTransferindoAsync(
        ImpressaoNoPar sessao, EnviadorParaAparelhos enviador, Guid printId, Guid ofertaId,
        string caminho, string nome, string impressora, ushort copias, byte formato,
        CancellationToken cancelar = default)
    {
        long tamanho;
        byte[] hash;
        try
        {
            (tamanho, hash) = EnviadorParaAparelhos.Medir(caminho);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Nothing has been offered or sent yet, so there is no wait to forget.
            return new Desfecho(true, 5, 5, 0, "não deu para ler o arquivo");
        }

        // A oferta vale só nesta sessão (quem pede cancela ao encerrar) — §11.
        using var oferta = enviador.OferecerParaImpressao(sessao.Par, ofertaId, caminho, nome, tamanho);

        // Pedida a confirmação da reserva (STATE — §8).
        var quadro = ImpressaoRemota.ImprimirTemporaria(printId, ofertaId, hash, impressora, copias, formato);
        if (!sessao.PedirImpressao(printId, quadro))
        {
            sessao.EsquecerEspera(printId);
            return Desfecho.SemResposta("o aparelho não está alcançável");
        }

        _registrar?.Invoke(string.Create(CultureInfo.InvariantCulture,
            $"IMPRESSAO — pedido com transferência {printId.ToString()[..8]} para {impressora}, {copias} cópia(s)."));

        var reserva = await sessao.EsperarEstadoAsync(
            printId, PrazoDaReserva, cancelar).ConfigureAwait(false);
        if (reserva is null)
        {
            sessao.EsquecerEspera(printId);
            return Desfecho.SemResposta("o aparelho não confirmou a reserva");
        }

        // Any non-zero state means the reservation was refused. It is passed on as the device's
        // own answer, not as a missing one.
        if (reserva.Estado != 0)
        {
            // A reserva foi negada (sem espaço, arquivo grande demais...) — o aparelho não falou de novo.
            sessao.EsquecerEspera(printId);
            _registrar?.Invoke(
                $"IMPRESSAO — reserva negada: estado={reserva.Estado} erro={reserva.Erro}.");
            return Desfecho.De(reserva);
        }

        if (!sessao.OfertarParaImpressao(printId, (ulong)tamanho, hash, nome))
        {
            sessao.EsquecerEspera(printId);
            return Desfecho.SemResposta("a conexão caiu antes de oferecer o arquivo");
        }

        _registrar?.Invoke(
            $"IMPRESSAO — reserva confirmada; quadro 13 enviado ({tamanho} B).");

        // O arquivo entrou aqui. Sair agora descarregaria a oferta e viraria a mentira que a 5.7.1 proíbe.
        return await AguardarDesfechoAsync(sessao, printId, cancelar).ConfigureAwait(false);
    }

    /// <summary>
    /// The finally forgets the wait on every exit, including cancellation and exceptions. Each
    /// intermediate state restarts a full PrazoDoEstado wait, so the total time has no bound while
    /// the device keeps reporting non-terminal states.
    /// </summary>
    private async Task<Desfecho> AguardarDesfechoAsync(
        ImpressaoNoPar sessao, Guid printId, CancellationToken cancelar)
    {
        try
        {
            while (true)
            {
                var r = await sessao.EsperarEstadoAsync(
                    printId, PrazoDoEstado, cancelar).ConfigureAwait(false);
                if (r is null)
                {
                    // A timeout is final. The request is not resent, because the device may have
                    // received it.
                    _registrar?.Invoke(
                        $"IMPRESSAO — sem resposta para {printId.ToString()[..8]}; NÃO se repete.");
                    return Desfecho.SemResposta("Não deu para confirmar — verifique a impressora antes de tentar de novo");
                }

                if (ImpressaoRemota.Estado.Terminal(r.Estado)) return Desfecho.De(r);

                _registrar?.Invoke(
                    $"IMPRESSAO — {printId.ToString()[..8]} agora em estado={r.Estado}.");
            }
        }
        finally
        {
            sessao.EsquecerEspera(printId);
        }
    }

    internal enum SituacaoDaConsulta
    {
        /// <summary>Veio um 26 — pode ser o vazio, e aí é "nenhuma encontrada", não "não sei".</summary>
        Respondida,

        /// <summary>A conexão caiu antes de enviar.</summary>
        NaoEnviada,

        /// <summary>Nada chegou no prazo. O aparelho pode ter recebido. Não refazer a pergunta (5.7.1).</summary>
        SemResposta,
    }

    internal sealed record ResultadoDaConsulta(SituacaoDaConsulta Situacao, ControleDeImpressao? Resposta);
}
