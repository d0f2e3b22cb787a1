using System.Text;

namespace LorsaNex.Par;

/// <summary>
/// O lado que oferece: este Agent chama outro aparelho da conta. Abre a conexão, cria os canais
/// de dados deste lado, manda a oferta selada pelo trilho do relay e espera a conexão ficar pronta
/// (a resposta chega por <see cref="AoChegarSignalingAsync"/>, como toda negociação).
/// </summary>
internal sealed partial class OrquestradorDoPar
{
    /// <summary>Os canais que quem oferece abre; o outro lado os recebe em <c>ondatachannel</c>.</summary>
    private static readonly CanalDoPar[] CanaisDaOferta =
        [CanalDoPar.Controle, CanalDoPar.Arquivo, CanalDoPar.Catalogo, CanalDoPar.Busca];

    /// <summary>
    /// Disca para <paramref name="alvo"/> e devolve o transporte quando os canais e a sessão estão
    /// prontos. Um par sem confiança não é chamado; a recusa do outro lado, a queda da conexão ou o
    /// prazo da negociação terminam a discagem com erro.
    /// </summary>
    internal async Task<PeerTransport> DiscarAsync(string alvo, CancellationToken token)
    {
        ObjectDisposedException.ThrowIf(_encerrado, this);
        var par = IdDoFio.Canonico(alvo);
        if (!_selo.Confiavel(par))
        {
            NegociacoesRecusadas++;
            _registrar?.Invoke("Par — discagem recusada: par NÃO FIXADO " + par);
            throw new ErroDeAutorizacaoDoPar("sem_confianca", null);
        }

        var sid = Guid.NewGuid().ToString();
        var sessao = _registro.Abrir(sid, par, true, DateTimeOffset.UtcNow);
        ParEmNegociacao? estado = null;
        using var prazo = CancellationTokenSource.CreateLinkedTokenSource(token);
        prazo.CancelAfter(PrazosDaNegociacao.Total);
        try
        {
            _registrar?.Invoke("Par — discando sid=" + sid + " para " + par);
            var pc = await CriarConexaoAsync(prazo.Token).ConfigureAwait(false);
            estado = new ParEmNegociacao(sid, par, pc);
            estado.Transporte.QuemOfereceu = true;
            _emCurso[sid] = estado;
            AoNascerConexao?.Invoke(estado.Transporte);
            Ligar(estado);
            foreach (var canal in CanaisDaOferta)
                estado.Transporte.Registrar(canal,
                    await pc.createDataChannel(NomesDeCanal.De(canal)).ConfigureAwait(false));

            await pc.setLocalDescription(pc.createOffer()).ConfigureAwait(false);
            // Oferta única, como a resposta: os candidatos da coleta vão no próprio corpo.
            await Task.WhenAny(estado.Coleta.Task, Task.Delay(PrazoDaColeta, prazo.Token)).ConfigureAwait(false);
            var texto = ComporNaoTrickle(pc.localDescription!.sdp.ToString(), estado.Locais());
            await EnviarSeladoAsync(TipoDeNegociacao.Oferta, sid, par, sessao,
                Encoding.UTF8.GetBytes(texto), prazo.Token).ConfigureAwait(false);
            _registrar?.Invoke("Par — oferta enviada sid=" + sid + " para " + par);

            return await estado.Pronto.Task.WaitAsync(prazo.Token).ConfigureAwait(false);
        }
        catch (TaskCanceledException) when (!prazo.IsCancellationRequested)
        {
            // A prontidão foi desistida: o outro lado recusou ou a conexão caiu (Falhar já passou).
            throw new InvalidOperationException("a negociação com " + par + " não vingou");
        }
        catch (Exception ex)
        {
            if (estado is null || EstaEmCurso(estado)) Falhar(sid, "discagem: " + ex.GetType().Name);
            else _registro.Fechar(sid);
            throw;
        }
    }
}
