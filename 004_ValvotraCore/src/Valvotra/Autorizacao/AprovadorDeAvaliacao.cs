using System.Security.Cryptography;

namespace Valvotra.Autorizacao;

// Aprova os pedidos em espera sem cartão e sem PIN: confia na declaração assinada para o
// destino do cartão e, quando ela confere, autoriza o pedido pelo livro.
public sealed class AprovadorDeAvaliacao
{
    // SemaforoSlim (não Monitor): a passada é async e o lock não pode atravessar o await.
    private readonly SemaphoreSlim _uma = new(1, 1);
    private readonly Func<DateTimeOffset> _relogio;
    private string? _digitalDaUltimaCompleta;
    /// <summary>
    /// MinValue keeps the elapsed time far above Salvaguarda until the first complete pass.
    /// </summary>
    private DateTimeOffset _ultimaCompleta = DateTimeOffset.MinValue;

    /// <summary>
    /// Even with an unchanged fingerprint, a full pass runs once this much time has passed since
    /// the last complete one: complete at t, same fingerprint at t+9min gives SemNovidade, at
    /// t+10min the pass runs.
    /// </summary>
    internal static readonly TimeSpan Salvaguarda = TimeSpan.FromMinutes(10);

    public const string Ocupado = "ocupado";
    public const string SemConfiguracao = "sem-configuracao";
    public const string SemMarca = "sem-marca";
    public const string PcNaoAutorizado = "pc-nao-autorizado";
    public const string Indisponivel = "indisponivel";
    // O mais barato: digital igual à da última passada completa e salvaguarda por tempo, antes
    // de qualquer outra pergunta ao servidor.
    public const string SemNovidade = "sem-novidade";

    public AprovadorDeAvaliacao(Func<DateTimeOffset>? relogio = null)
        => _relogio = relogio ?? (() => DateTimeOffset.UtcNow);

    public async Task<Passada> PassadaAsync(
        OrquestradorDoLivro orq, IFonteDaAvaliacao fonte, CancellationToken t = default)
    {
        // Wait(0) never blocks: a pass that starts while another runs returns Ocupado at once
        // instead of queuing behind it.
        if (!_uma.Wait(0)) return new Passada(Ocupado, []);
        try
        {
            var usuario = fonte.UserIdDaSessao;
            // Session, configuration and ledger must name the same user, ignoring case; an empty
            // session user also gives SemConfiguracao.
            if (string.IsNullOrEmpty(usuario)
                || !string.Equals(fonte.UserIdDaConfiguracao, usuario,
                    StringComparison.OrdinalIgnoreCase)
                || !string.Equals(orq.UserId, usuario, StringComparison.OrdinalIgnoreCase))
                return new Passada(SemConfiguracao, []);
            string? digital;
            // Any exception, cancellation included, becomes Indisponivel without recording a
            // complete pass, so the next call asks again.
            try { digital = await fonte.DigitalDosPedidosAsync(t); }
            catch (Exception) { return new Passada(Indisponivel, []); }
            var agora = _relogio();
            // Igual à da última passada completa e salvaguarda ainda dentro do tempo: nada novo
            // nem urgente. Sem digital não há baseline e a passada segue.
            if (digital != null && digital == _digitalDaUltimaCompleta
                && agora - _ultimaCompleta < Salvaguarda)
                return new Passada(SemNovidade, []);
            // Antes de qualquer efeito: sem marca ativa, nada.
            if (await fonte.MarcaAtivaAsync(t) != true)
            {
                RegistrarCompleta(digital, agora);   // nada a aprovar — não repete à toa
                return new Passada(SemMarca, []);
            }
            EstadoDaTela estado;
            IReadOnlyList<(string CanonicoDeclarado, string AssinaturaDeclarada)> declaracoes;
            try
            {
                estado = await orq.SincronizarSemRepublicarAsync(t);
                declaracoes = await fonte.DeclaracoesAsync(t);
            }
            catch (Exception) { return new Passada(Indisponivel, []); }

            if (!estado.SouAutorizado)
            {
                RegistrarCompleta(digital, agora);   // pergunta respondida — a resposta vale
                return new Passada(PcNaoAutorizado, []);
            }
            var aprovados = new List<(string, string)>();
            int semDeclaracao = 0, invalida = 0;
            foreach (var pendente in estado.Pendentes)
            {
                // Only declarations whose canonical text equals this exact string, built from the
                // account and the card, can approve this request.
                var canonicaPrevista = DeclaracaoDeIsolamento.Canonico(orq.ContaId, pendente.Cartao);
                var aprovacao = (AprovacaoDeAvaliacao?)null;
                var viuProDestino = false;
                // Several declarations may target the same destination. The first one that checks
                // out wins, and the request counts as invalid only if none does.
                foreach (var decl in declaracoes)
                {
                    if (decl.CanonicoDeclarado != canonicaPrevista) continue;   // amarração de destino
                    viuProDestino = true;
                    aprovacao = AprovacaoDeAvaliacao.Conferida(
                        pendente, orq.ContaId, decl.CanonicoDeclarado, decl.AssinaturaDeclarada);
                    if (aprovacao != null) break;
                }
                if (aprovacao == null)
                {
                    if (viuProDestino) invalida++; else semDeclaracao++;
                    continue;
                }
                // Requests are authorized one at a time. An exception here leaves the pass through
                // finally without recording it as complete.
                aprovados.Add((pendente.RequestId,
                    await orq.AutorizarPorAvaliacaoAsync(pendente, aprovacao, t)));
            }
            // A result carrying this marker was not yet sent to the other devices. Leaving the
            // pass unrecorded makes the next call run again despite an equal fingerprint.
            if (!aprovados.Exists(a => a.Item2.Contains(
                    " · ainda não enviado aos outros aparelhos; será reenviado na próxima sincronização: ")))
                RegistrarCompleta(digital, agora);   // tudo decidido — a próxima pergunta cabe
            return new Passada("ok", aprovados, estado.Pendentes.Count, semDeclaracao, invalida);
        }
        finally { _uma.Release(); }
    }

    private void RegistrarCompleta(string? digital, DateTimeOffset agora)
    {
        _digitalDaUltimaCompleta = digital;
        _ultimaCompleta = agora;
    }

    // Motivo e pedidos aprovados; no "ok", também quantos pedidos estavam pendentes e por que os
    // demais não foram aprovados: sem declaração para o destino ou com declaração que não confere.
    public sealed record Passada(
        string Motivo, IReadOnlyList<(string Solicitacao, string Resultado)> Aprovados,
        int Pendentes = 0, int SemDeclaracao = 0, int DeclaracaoInvalida = 0);
}
