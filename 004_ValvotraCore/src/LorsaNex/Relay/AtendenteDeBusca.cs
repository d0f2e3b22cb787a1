using System.Collections.Concurrent;
using System.Text.Json;
using Valvotra.Autorizacao;
using LorsaNex.E2EE;
using LorsaNex.Explorar;
using LorsaNex.Index;
using Valvotra.Core.Visual;

namespace LorsaNex.Relay;

/// <summary>
/// O lado do agente que atende busca vinda do mural — exatamente como quem serve um endereço:
/// confere que é o seu Valvotra ID, responde no mesmo pedido, e nunca joga exceção pra fora nem
/// deixa de responder (o cliente esperando pra sempre é o pior resultado que cabe aqui).
/// </summary>
internal sealed partial class AtendenteDeBusca
{
    private readonly string _caminhoDoBanco = null!;
    private readonly Func<string> _valvotraId;
    private readonly Correio _correio = null!;
    /// <summary>O livro de quem já se acertou com este agente, com a fixação de cada um.</summary>
    private readonly Func<IReadOnlyDictionary<string, FixacaoDaConta>> _livro = null!;
    /// <summary>O correio de agora, para quando ele nasce depois do atendente.</summary>
    private readonly Func<Correio?> _correioAtual;
    private readonly Action<string>? _anotar;
    private readonly Func<string, bool>? _reconciliar;
    private readonly Func<string, CancellationToken, Task<ResultadoDaBuscaVisual>>? _buscaVisual;
    /// <summary>
    /// O teto da parte por imagem — quanto o pedido leva de relógio a partir da sua chegada, contando a
    /// fila e a busca textual. É o teto do pedido, não do modelo.
    /// </summary>
    private readonly TimeSpan _orcamentoVisual;
    private readonly Func<string, string?, CancellationToken, Task<ResultadoDaBuscaVisual>>? _buscaVisualPaginada;

    private const int LimiteMaximo = 200;

    /// <summary>Os pedidos abertos que ainda podem ser retomados, por id de pedido.</summary>
    private readonly ConcurrentDictionary<string, PedidoAberto> _abertos = new(StringComparer.Ordinal);

    internal AtendenteDeBusca(string valvotraId, string? caminhoDoBanco = null)
        : this(() => valvotraId, caminhoDoBanco) { }

    internal AtendenteDeBusca(Func<string> valvotraId, string? caminhoDoBanco = null,
        Correio? correio = null,
        Func<IReadOnlyDictionary<string, FixacaoDaConta>>? livro = null,
        Action<string>? anotar = null,
        Func<string, bool>? reconciliar = null,
        Func<string, CancellationToken, Task<ResultadoDaBuscaVisual>>? buscaVisual = null,
        TimeSpan? orcamentoVisual = null,
        Func<Correio?>? correioAtual = null,
        Func<string, string?, CancellationToken, Task<ResultadoDaBuscaVisual>>? buscaVisualPaginada = null)
    {
        // correio and livro can stay null despite the null! on their fields. Every use goes
        // through _correioAtual, a null check or _livro?.Invoke().
        _valvotraId = valvotraId; _caminhoDoBanco = caminhoDoBanco; _correio = correio!;
        _correioAtual = correioAtual!; _livro = livro!;
        _anotar = anotar; _reconciliar = reconciliar; _buscaVisual = buscaVisual;
        _buscaVisualPaginada = buscaVisualPaginada;
        // Without a value, the request gets 3.5 seconds for the image part.
        _orcamentoVisual = orcamentoVisual ?? OrcamentoPadraoDaBuscaVisual;
    }

    /// <summary>O orçamento padrão do pedido para a parte por imagem.</summary>
    internal static readonly TimeSpan OrcamentoPadraoDaBuscaVisual = TimeSpan.FromSeconds(3.5);

    /// <summary>
    /// Pede a reconciliação do livro para o remetente e anota no diário se ela mudou algo.
    /// </summary>
    private bool Reconciliar(string requestId, string de)
    {
        if (_reconciliar is null) return false;
        var mudou = _reconciliar(de);
        // Only the first 8 characters of the sender's id go to the log.
        _anotar?.Invoke($"busca {requestId} — reconciliacao do livro para {(de.Length <= 8 ? de : de[..8])}: {(mudou ? "feita" : "nao executada")}");
        return mudou;
    }

    /// <summary>O atendimento de um pedido selado, sem cancelamento.</summary>
    internal RespostaDeBusca AtenderSelado(PedidoDeBusca pedido) =>
        AtenderSeladoComCancelamento(pedido, CancellationToken.None);

    /// <summary>A versão com o cancelamento: o que expirou faz a inferência parar entre uma imagem e
    /// outra.</summary>
    private RespostaDeBusca AtenderSeladoComCancelamento(PedidoDeBusca pedido, CancellationToken cancelamento)
    {
        RespostaDeBusca Recusa(string porque)
        {
            _anotar?.Invoke($"busca {pedido.RequestId} — RECUSADO: {porque}");
            // A refusal answers with an empty status, while unavailability answers "indisponivel".
            // This lets the client tell a rejected request from an agent that cannot open any.
            return new RespostaDeBusca(pedido.RequestId, Eu, "", Array.Empty<ResultadoRemoto>());
        }

        RespostaDeBusca Indisponivel(string porque)
        {
            _anotar?.Invoke($"busca {pedido.RequestId} — INDISPONIVEL: {porque}");
            return new RespostaDeBusca(pedido.RequestId, Eu, "indisponivel", Array.Empty<ResultadoRemoto>());
        }

        // Retomada: o pedido já foi aberto antes — responde do que ficou guardado.
        var guardado = TirarAberto(pedido.RequestId);
        // Resumption comes before the correio and livro checks, because the stored entry holds
        // what was captured when it was opened. TirarAberto removes the entry, so each opened
        // request is resumed at most once.
        if (guardado is not null)
        {
            _anotar?.Invoke($"busca {pedido.RequestId} — retomada (ja aberta)");
            return ResponderAberto(pedido, guardado, cancelamento);
        }

        // A correio getter, when given, takes precedence over the one fixed at construction.
        var correio = _correioAtual is not null ? _correioAtual() : _correio;
        if (correio is null) return Indisponivel("sem-correio (cofre do par indisponivel)");
        if (_livro?.Invoke() is null) return Indisponivel("sem-livro (armazem nao abriu)");
        if (string.IsNullOrEmpty(pedido.Selado)) return Recusa("pedido-sem-envelope");

        // Only cancellation of this call's own token escapes. Any other exception, including one
        // from parsing the envelope, becomes a refusal, so the caller still gets an answer.
        try
        {
            var envelope = FioDoEnvelope.DoFio(pedido.Selado!);
            var remetente = envelope.From;
            var livro = _livro() ?? new Dictionary<string, FixacaoDaConta>();
            var mural = correio.Cofre.Fixacao.Fixado(remetente);
            // Reconciliation runs only on a gap or a key-epoch mismatch. A gap means the sender is
            // absent from the livro or has no pin. The livro is reread only when reconciliation
            // reports a change.
            var lacunaDoLivro = !livro.ContainsKey(remetente) || mural is null;
            // A época fixada difere da do envelope: a chave do remetente pode ter rodado.
            var rotacaoDeChave = mural is not null && mural.Epoca != envelope.Ef;
            if ((lacunaDoLivro || rotacaoDeChave) && Reconciliar(pedido.RequestId, remetente))
                livro = _livro() ?? new Dictionary<string, FixacaoDaConta>();
            // A sender still missing after reconciliation is refused, not reported as unavailable.
            if (!livro.TryGetValue(remetente, out var fixacao))
                return Recusa($"sem-fixacao para {(remetente.Length <= 8 ? remetente : remetente[..8])} " +
                              $"(livro tem {livro.Count})");

            // `explorar` não consulta o índice: abre, atende e volta selado na mesma chave.
            if (envelope.Evento == "explorar")
                return AtenderExplorar(pedido, envelope, remetente, fixacao, livro, correio, cancelamento);

            var (corpo, sid) = PortaoDaBusca.AbrirPedido(envelope, remetente, fixacao.Epoca, fixacao.ChaveDeAcordo, livro, correio);
            return ResponderAberto(pedido, new PedidoAberto(remetente, livro, fixacao, corpo, sid, correio, DateTimeOffset.UtcNow), cancelamento);
        }
        catch (OperationCanceledException) when (cancelamento.IsCancellationRequested) { throw; }
        catch (Exception e) { return Recusa(e.GetType().Name + ": " + e.Message); }
    }

    /// <summary>
    /// O lado do agente no `explorar`: abre o pedido, responde a listagem sem chamar o modelo, e sela a
    /// resposta na chave mais fresca do solicitante. O que falha encerra falando.
    /// </summary>
    private RespostaDeBusca AtenderExplorar(PedidoDeBusca pedido, Envelope env, string remetente,
        FixacaoDaConta fixacao, IReadOnlyDictionary<string, FixacaoDaConta> livro, Correio correio,
        CancellationToken cancelamento)
    {
        RespostaDeBusca Recusa(string porque)
        {
            _anotar?.Invoke($"explorar {pedido.RequestId} — RECUSADO: {porque}");
            return new RespostaDeBusca(pedido.RequestId, Eu, "", Array.Empty<ResultadoRemoto>());
        }

        try
        {
            var (corpo, sid) = PortaoDaBusca.AbrirExplorar(env, remetente, fixacao.Epoca, fixacao.ChaveDeAcordo, livro, correio);

            RespostaDeExplorar resposta;
            try
            {
                cancelamento.ThrowIfCancellationRequested();
                resposta = AtendimentoDoExplorar.Responder(corpo, _caminhoDoBanco, cancelamento);
            }
            catch (OperationCanceledException) when (cancelamento.IsCancellationRequested) { throw; }
            catch (Exception erro)
            {
                // A failure in the listing still produces a sealed answer, carrying only the
                // exception's type name.
                resposta = RespostaDeExplorar.Falha("indisponivel", erro.GetType().Name);
            }

            cancelamento.ThrowIfCancellationRequested();
            // The livro is reread at delivery, so a requester removed in the meantime gets a
            // refusal. The answer is sealed with the current pin rather than the one used to open
            // the request, while keeping the sid from the opening.
            var existencia = _livro?.Invoke();
            if (existencia is null || !existencia.TryGetValue(remetente, out var fixacaoAgora))
                return Recusa("solicitante fora do Livro na entrega");

            // Selada na chave mais fresca que tivermos.
            var fio = PortaoDaBusca.SelarListagem(
                JsonSerializer.SerializeToUtf8Bytes(resposta, ExplorarJson.Default.RespostaDeExplorar),
                pedido.RequestId, remetente, fixacaoAgora.Epoca, fixacaoAgora.ChaveDeAcordo, sid, existencia, correio);
            var envFio = FioDoEnvelope.ParaOFio(fio);
            _anotar?.Invoke($"explorar {pedido.RequestId} — RESPOSTA selada=sim, {envFio.Length} chars, " +
                $"status_interno={resposta.Status}, {resposta.Lista.Count} item(ns), " +
                $"haMais={(resposta.HaMais ? "sim" : "nao")}, truncado={(resposta.Truncado ? "sim" : "nao")}");
            // Os campos em claro vão vazios: o conteúdo viaja só no pacote selado.
            return new RespostaDeBusca(pedido.RequestId, Eu, "", Array.Empty<ResultadoRemoto>(),
                Selado: envFio);
        }
        catch (OperationCanceledException) when (cancelamento.IsCancellationRequested) { throw; }
        catch (Exception e) { return Recusa(e.GetType().Name + ": " + e.Message); }
    }

    /// <summary>Guarda o pedido aberto, varrendo os que já passaram da validade.</summary>
    private void GuardarAberto(string requestId, PedidoAberto aberto)
    {
        var agora = DateTimeOffset.UtcNow;
        // Expired entries are swept on each store. Enumerating a ConcurrentDictionary while
        // removing from it is allowed.
        foreach (var velho in _abertos)
            if (agora - velho.Value.AbertoEm > ValidadeDoAberto)
                _abertos.TryRemove(velho.Key, out _);
        _abertos[requestId] = aberto;
    }

    private PedidoAberto? TirarAberto(string requestId)
    {
        // The entry is removed even when expired, so a late resumption falls through to a fresh
        // opening.
        if (!_abertos.TryRemove(requestId, out var aberto)) return null;
        return DateTimeOffset.UtcNow - aberto.AbertoEm <= ValidadeDoAberto ? aberto : null;
    }

    /// <summary>Quanto o pedido aberto vive à espera de ser retomado.</summary>
    private static readonly TimeSpan ValidadeDoAberto = TimeSpan.FromSeconds(10);

    /// <summary>Avisado quando um pedido chega obsoleto ou como continuação: o solicitante e o id do
    /// pedido.</summary>
    internal Action<string, string>? AoNaoSubstituir { get; set; }
    private sealed record PedidoAberto(string De, IReadOnlyDictionary<string, FixacaoDaConta> Livro, FixacaoDaConta F,
        PedidoPrivado Corpo, string Sid, Correio Correio, DateTimeOffset AbertoEm);

    /// <summary>
    /// A null id becomes an empty string in the answers.
    /// </summary>
    private string Eu => _valvotraId() ?? string.Empty;

    /// <summary>O pedido tem que ser para o meu Valvotra ID.</summary>
    internal bool EhParaMim(PedidoDeBusca pedido)
    {
        var valvotraId = _valvotraId();
        // An empty or null id matches nothing, so a request with an empty Target is never taken as
        // ours.
        if (valvotraId is not { Length: > 0 }) return false;
        return string.Equals(pedido.Target, valvotraId, StringComparison.OrdinalIgnoreCase);
    }

    internal RespostaDeBusca Atender(PedidoDeBusca pedido) => AtenderComCancelamento(pedido, CancellationToken.None);

    /// <summary>
    /// O contrato do agente: o pacote selado, e *só* ele — os campos em claro são ignorados por
    /// completo. Sem cofre ou sem livro não há como abrir nada: indisponivel.
    /// </summary>
    internal RespostaDeBusca AtenderComCancelamento(PedidoDeBusca pedido, CancellationToken cancelamento)
    {
        // Only the length of the plaintext query is logged, never its content. Every request then
        // takes the sealed path.
        _anotar?.Invoke($"busca {pedido.RequestId} — recebido: selado={(string.IsNullOrEmpty(pedido.Selado) ? "nao" : "sim")}, " +
                        $"query_em_claro={pedido.Query.Length} chars, endosso=permanente");
        _anotar?.Invoke($"busca {pedido.RequestId} — caminho: SELADO");
        return AtenderSeladoComCancelamento(pedido, cancelamento);
    }

}
