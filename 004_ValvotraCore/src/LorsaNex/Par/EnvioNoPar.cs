using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace LorsaNex.Par;

/// <summary>
/// One instance per transport round. Frames with any other sid are ignored.
/// </summary>
internal sealed class EnvioNoPar
{
    private readonly ITransporteDoPar _transporte;
    private readonly Guid _sid;
    private readonly Func<string> _eu;
    private readonly ISeloDoPar _selo;
    private readonly Action<string>? _registrar;

    internal System.Action<EnvioNoPar, OfertaRecebida>? AoOfertar { get; set; }

    /// <summary>Esperas vivas desta rodada. Quem oferta registra aqui e espera;
    /// a resposta do outro lado completa a espera certa, pelo identificador.</summary>
    private readonly ConcurrentDictionary<Guid, Espera> _esperas = new();

    private EnvioNoPar(ITransporteDoPar transporte,
                       Guid sid,
                       Func<string> eu,
                       ISeloDoPar selo,
                       Action<string>? registrar)
    {
        _transporte = transporte;
        _sid        = sid;
        _eu         = eu;
        _selo       = selo;
        _registrar  = registrar;
    }

    /// <summary>
    /// Liga a instância a um transporte, ou devolve null se o sid desta rodada não
    /// for um GUID.
    /// </summary>
    internal static EnvioNoPar? Criar(ITransporteDoPar transporte,
                                      Func<string> eu,
                                      ISeloDoPar selo,
                                      Action<string>? registrar)
    {
        // The wire sid has to be a GUID because frames carry it as 16 bytes.
        if (!Guid.TryParse(transporte.Sid, out Guid sid)) return null;
        return new EnvioNoPar(transporte, sid, eu, selo, registrar);
    }

    /// <summary>O par deste transporte, só para rotular o que se registra.</summary>
    internal string Par => _transporte.Par;

    /// <summary>O canal da rodada, para revalidar antes do primeiro byte.</summary>
    internal ITransporteDoPar Transporte => _transporte;

    /// <summary>Recebe um quadro do canal ARQUIVO e escolhe por tipo.</summary>
    /// <remarks>
    /// Quadro que não lê, de outro tipo, ou que não autentica: descarte sem
    /// alarde, com um rastro curto no log. Nunca devolve nada sobre a falha.
    /// </remarks>
    internal void AoChegarQuadro(byte[] dados)
    {
        // Nothing escapes to the caller. Any failure ends as a short log line.
        try
        {
            // Lê uma vez. Errou: nada a fazer.
            if (FormatoDeArquivo.Ler(dados, out QuadroDeArquivo quadro) !=
                ErroDeQuadroDeArquivo.Nenhum) return;

            // OFERTA, RESPOSTA e CONFIRMAÇÃO são daqui; o resto é de outra fase.
            if (quadro.Tipo != TipoDeQuadroDeArquivo.Oferta &&
                quadro.Tipo != TipoDeQuadroDeArquivo.RespostaDaOferta &&
                quadro.Tipo != TipoDeQuadroDeArquivo.ConfirmacaoDeGravacao) return;

            // O sid do quadro é o desta rodada. O que o selo amarra de novo é o
            // par de verdade, no abrir: este byte sai do fio, não é fato.
            if (quadro.Sid != _sid) return;

            // O EU do agente dono desta sessão. Vazio: nada a abrir.
            string eu = _eu() ?? "";
            // A null from _eu is treated as empty.
            if (eu.Length == 0) return;

            // O que o selo amarra: o par, o EU, o sid, o transfer, o tipo, o deslocamento.
            byte[] ad = DadoAutenticadoDeArquivo.De(
                _transporte.Par, eu, quadro.Sid, quadro.TransferId, quadro.Tipo, quadro.Offset);

            // O nonce do quadro e o que a casca selou, recortados e abertos juntos.
            byte[] claro;
            try
            {
                // The 12-byte nonce is in bounds because FormatoDeArquivo.Ler enforces the minimum
                // length. On receipt the peer comes first and own EU second, mirroring Enviar,
                // where the sender puts its own EU first.
                claro = _selo.AbrirArquivo(
                    dados.AsSpan(quadro.NonceInicio, 12).ToArray(),
                    dados.AsSpan(quadro.CifradoInicio, quadro.CifradoTamanho).ToArray(),
                    ad,
                    _transporte.Par,
                    _sid.ToString());
            }
            catch (Exception)
            {
                // Não autenticou. Descarta e registra curto; nunca devolve nada sobre a falha.
                _registrar?.Invoke($"ENVIO — {quadro.Tipo} não autenticou; descartado.");
                return;
            }

            // The first group of the GUID's default text form, used only as a log label.
            string id8 = quadro.TransferId.ToString()[..8];
            switch (quadro.Tipo)
            {
                case TipoDeQuadroDeArquivo.Oferta:
                {
                    // null com o primeiro byte diferente de 1 = versão desconhecida.
                    EnvioParaAparelhos.Oferta? oferta =
                        EnvioParaAparelhos.LerOferta(claro);
                    // An empty body, or a first byte of 1 that still fails to read, is malformed
                    // and dropped with no reply. An unknown version still reaches the handler,
                    // with a null oferta.
                    bool versaoDesconhecida = oferta is null && claro.Length > 0 && claro[0] != 1;
                    if (oferta is null && !versaoDesconhecida)
                    {
                        _registrar?.Invoke($"ENVIO — OFERTA malformada {id8}.");
                        return;
                    }

                    // Copied so a concurrent change cannot null it between the check and the call.
                    var aoOfertar = AoOfertar;
                    // With no handler, the offer gets decision byte 2 at once.
                    if (aoOfertar is null)
                    {
                        // Sem quem trate: recusa direto.
                        ResponderOferta(quadro.TransferId, 2);
                        return;
                    }

                    _registrar?.Invoke(string.Create(CultureInfo.InvariantCulture,
                        $"ENVIO — OFERTA {id8} {(oferta is null ? "versão desconhecida" : $"{oferta.Tamanho} B")}."));
                    aoOfertar(this, new OfertaRecebida(quadro.TransferId, oferta, versaoDesconhecida));
                    break;
                }

                case TipoDeQuadroDeArquivo.RespostaDaOferta:
                {
                    // A resposta fecha a espera da oferta daquele id. Quadro bom de
                    // uma oferta que já foi esquecida: fica quieto.
                    if (!_esperas.TryGetValue(quadro.TransferId, out var espera))
                        return;

                    // An unreadable reply leaves the wait open until its deadline.
                    byte? decisao = EnvioParaAparelhos.LerResposta(claro);
                    if (decisao is null) return;

                    _registrar?.Invoke($"ENVIO — RESPOSTA {id8} decisão={decisao}.");
                    // Only the first reply counts. Duplicates are ignored.
                    espera.Resposta.TrySetResult(decisao.Value);
                    break;
                }

                case TipoDeQuadroDeArquivo.ConfirmacaoDeGravacao:
                {
                    // A confirmação fecha a espera da oferta, pelo mesmo identificador.
                    if (!_esperas.TryGetValue(quadro.TransferId, out var espera))
                        return;

                    EnvioParaAparelhos.Confirmacao? confirmacao =
                        EnvioParaAparelhos.LerConfirmacao(claro);
                    if (confirmacao is null) return;

                    _registrar?.Invoke($"ENVIO — CONFIRMAÇÃO {id8} resultado={confirmacao.Resultado}.");
                    // Only the first confirmation counts.
                    espera.Confirmacao.TrySetResult(confirmacao);
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            _registrar?.Invoke($"ENVIO — falha ao tratar quadro ({ex.GetType().Name}).");
        }
    }

    /// <summary>Manda uma oferta para o outro lado e deixa uma espera aberta.</summary>
    /// <returns>true se saiu; false se o enviar falhou (sem eu, sem canal, bolha curta).</returns>
    internal bool Ofertar(Guid ofertaId, long tamanho, byte[] sha256, string nome)
    {
        // Abre a espera antes de enviar: a resposta pode chegar em seguida.
        _esperas[ofertaId] = new Espera();

        // The wait stays registered even when sending fails. Callers remove it with Esquecer.
        return Enviar(
            TipoDeQuadroDeArquivo.Oferta,
            ofertaId,
            EnvioParaAparelhos.CorpoDaOferta(tamanho, sha256, nome));
    }

    /// <summary>
    /// Espera a resposta de uma oferta, por até o prazo.
    /// </summary>
    /// <returns>A decisão de um byte; null no prazo estourado.</returns>
    internal async Task<byte?> EsperarRespostaAsync(Guid ofertaId, TimeSpan prazo,
                                                   CancellationToken token)
    {
        // An id never offered, or already forgotten, returns null at once, the same as a timeout.
        // Cancelling the token throws instead of returning null.
        if (!_esperas.TryGetValue(ofertaId, out var espera)) return null;

        try
        {
            return await espera.Resposta.Task
                .WaitAsync(prazo, token)
                .ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            // Estourou o prazo: o outro lado nunca respondeu.
            return null;
        }
    }

    /// <summary>
    /// Espera a confirmação de gravação do outro lado, por até o prazo.
    /// </summary>
    /// <returns>A confirmação; null no prazo estourado.</returns>
    internal async Task<EnvioParaAparelhos.Confirmacao?> EsperarConfirmacaoAsync(
        Guid ofertaId, TimeSpan prazo, CancellationToken token)
    {
        // Same rules as EsperarRespostaAsync: no entry or a timeout gives null, and cancellation
        // throws.
        if (!_esperas.TryGetValue(ofertaId, out var espera)) return null;

        try
        {
            return await espera.Confirmacao.Task
                .WaitAsync(prazo, token)
                .ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            // Estourou o prazo: o outro lado nunca confirmou. Quem chamou trata.
            return null;
        }
    }

    /// <summary>Fecha a espera desta oferta.</summary>
    internal void Esquecer(Guid ofertaId)
    {
        // Later frames for this id are dropped silently.
        _esperas.TryRemove(ofertaId, out _);
    }

    /// <summary>Manda a resposta de uma oferta para o outro lado, se a sessão ainda vale.</summary>
    /// <returns>true se saiu; false se o enviar falhou (sem eu, sem canal, bolha curta).</returns>
    internal bool ResponderOferta(Guid ofertaId, byte decisao)
    {
        return Enviar(
            TipoDeQuadroDeArquivo.RespostaDaOferta,
            ofertaId,
            EnvioParaAparelhos.CorpoDaResposta(decisao));
    }

    /// <summary>Diz ao outro lado, assinado, se o arquivo ficou bom na ponta de cá.</summary>
    /// <returns>true se saiu; false se o enviar falhou (sem eu, sem canal, bolha curta).</returns>
    internal bool ConfirmarGravacao(Guid ofertaId, byte resultado, byte[] sha256)
    {
        return Enviar(
            TipoDeQuadroDeArquivo.ConfirmacaoDeGravacao,
            ofertaId,
            EnvioParaAparelhos.CorpoDaConfirmacao(resultado, sha256));
    }

    /// <summary>
    /// Envio genérico de um quadro do Envio: checa o canal, monta o adblob, sela
    /// o conjunto, escreve e devolve o que foi.
    /// </summary>
    private bool Enviar(TipoDeQuadroDeArquivo tipo, Guid id, byte[] claro)
    {
        // O EU do agente dono desta sessão. Sem ele o conjunto não serve.
        string eu = _eu() ?? "";
        if (eu.Length == 0) return false;

        // Revalida o canal na hora: a rodada pode ter acabado desde a checagem.
        if (_transporte.EstadoDoCanal(CanalDoPar.Arquivo) != "open") return false;

        try
        {
            // O adblob do remetente: o EU primeiro, o par depois; offset = 0.
            byte[] ad = DadoAutenticadoDeArquivo.De(
                eu, _transporte.Par, _sid, id, tipo, 0UL);

            // O conjunto selado: nonce e cifrado.
            (byte[] nonce, byte[] cifrado) = _selo.SelarArquivo(
                claro, ad, _transporte.Par, _sid.ToString());

            // O quadro: o tipo dito pela chamada, o sid e o id desta rodada.
            byte[] bytes = FormatoDeArquivo.Escrever(
                tipo, _sid, id, 0UL, nonce, cifrado);
            // Null when the sealed body makes the frame exceed 16384 bytes, or the seal returns a
            // bad nonce or tag length.
            if (bytes is null) return false;

            // An exception here is caught below and reported as false.
            _transporte.Enviar(CanalDoPar.Arquivo, bytes);
            return true;
        }
        catch (Exception ex)
        {
            _registrar?.Invoke($"ENVIO — {tipo} não saiu ({ex.GetType().Name}).");
            return false;
        }
    }

    /// <summary>
    /// The two completions are independent, so reply and confirmation may arrive in either order.
    /// </summary>
    private sealed class Espera
    {
        internal TaskCompletionSource<byte> Resposta { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        internal TaskCompletionSource<EnvioParaAparelhos.Confirmacao> Confirmacao { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
}
