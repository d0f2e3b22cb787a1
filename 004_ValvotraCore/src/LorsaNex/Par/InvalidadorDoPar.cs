namespace LorsaNex.Par;

// Invalidação de um par: sob uma trava POR CANÔNICO, passa pelo árbitro, pela discagem, pelas
// negociações, pelo resto do canônico e, por fim, pelas sessões do par.
internal sealed class InvalidadorDoPar<T> where T : class, ITransporteDoPar
{
    private readonly ArbitroDoPar<T> _arbitro;
    private readonly DiscagemCompartilhadaDoPar _discagem;          // pode ser nulo
    private readonly Func<string, string, int> _encerrarNegociacoes; // (canônico, motivo) — nunca nulo
    private readonly ISeloDoPar _selo;
    private readonly Action<T> _limparConexao;
    private readonly Action<string, string> _limparResto;           // (canônico, motivo)
    private readonly Action<string>? _registrar;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, System.Threading.Lock> _travas =
        new(StringComparer.Ordinal);

    internal InvalidadorDoPar(ArbitroDoPar<T> arbitro, DiscagemCompartilhadaDoPar? discagem,
                              Func<string, string, int> encerrarNegociacoes, ISeloDoPar selo,
                              Action<T> limparConexao, Action<string, string> limparResto, Action<string>? registrar = null)
    {
        _arbitro = arbitro; _discagem = discagem;
        _encerrarNegociacoes = encerrarNegociacoes; _selo = selo;
        _limparConexao = limparConexao; _limparResto = limparResto; _registrar = registrar;
    }

    // A invalidação vale para o canônico do par.
    internal void Invalidar(string par, string motivo)
    {
        string canonico = IdDoFio.Canonico(par);
        // The lock is keyed by the canonical id, so different spellings of the same pair
        // serialize, while different pairs run in parallel.
        using var _ = _travas.GetOrAdd(canonico, _ => new System.Threading.Lock()).EnterScope();
        _registrar?.Invoke(DiagnosticoDoPar.Linha(canonico, null, "autorizacao-mudou", motivo));

        // The arbiter gets Limpar, so a cleanup that throws is logged and does not escape into the
        // arbiter.
        _arbitro.Invalidar(canonico, motivo, Limpar);
        _discagem?.Invalidar(canonico, motivo);
        // Only these steps and connection cleanup are wrapped. A failure in either still lets
        // session closing run.
        Tentar(() => _encerrarNegociacoes(canonico, motivo));
        Tentar(() => { _limparResto(canonico, motivo); return 0; });
        _selo.EncerrarTodasAsSessoesDoPar(canonico);
    }

    private void Limpar(T conexao) => Tentar(() => { _limparConexao(conexao); return 0; });

    private void Tentar(Func<int> passo)
    {
        // The int result is discarded; it only gives void steps the same shape.
        try { passo(); }
        catch (Exception e) { _registrar?.Invoke("Par — passo da invalidação falhou (" + e.GetType().Name + ")."); }
    }
}
