namespace Valvotra.Autorizacao;

/// <summary>
/// Toque que veio do BOTÃO NOSSO. Só existe pela fábrica <see
/// cref="APENAS_TESTE_ToqueNaTela"/>: sem o objeto na mão, não há toque.
/// </summary>
public sealed class AcaoHumanaLocal
{
    /// <summary>
    /// The constructor is private, so the factory below is the only way to get an instance. Holding
    /// one is the proof of a tap.
    /// </summary>
    private AcaoHumanaLocal() { }

    public static AcaoHumanaLocal APENAS_TESTE_ToqueNaTela()
    {
        return new AcaoHumanaLocal();
    }
}

/// <summary>Decisão do debouncer: <c>rodar</c> | <c>pendente</c> | <c>ignorado</c> | <c>livre</c>.</summary>
public sealed record DecisaoDoAgendador(string Decisao, IReadOnlyList<string>? Gatilhos = null)
{
    public const string Rodar = "rodar";
    public const string Pendente = "pendente";
    public const string Ignorado = "ignorado";
    public const string Livre = "livre";
}

/// <summary>
/// O coração PURO do agendador do Livro — sem <c>Task</c>, sem relógio, sem
/// <c>Thread</c>: o agora é INJETADO. O que chegar enquanto a passada roda
/// vira a "próxima carga", esperando a passada atual fechar.
/// </summary>
public sealed class NucleoDoAgendador
{
    /// <summary>
    /// Mínimo entre duas passadas pedidas pelo retorno de rede (segundos).
    /// </summary>
    public const long IntervaloRedeS = 30L;

    public bool EmCurso { get; private set; }

    private global::System.Collections.Generic.SortedSet<string>? _pendente;
    private global::System.Nullable<long> _ultimaRedeS;

    /// <summary>Quem pede a passada. <paramref name="agoraS"/> é injetado
    /// — o núcleo NÃO lê o relógio.</summary>
    public DecisaoDoAgendador Pedir(global::System.Collections.Generic.IEnumerable<string> gatilhos, long agoraS)
    {
        // An ordinal sorted set collapses duplicate triggers and hands them on in ordinal order.
        // An empty input still runs when the scheduler is idle.
        var conjunto = new global::System.Collections.Generic.SortedSet<string>(
            gatilhos, global::System.StringComparer.Ordinal);
        // Only a request whose sole trigger is network-return is throttled. Example: with the last
        // stamp at 100, a request at 120 is ignored, and one at 130 runs because 30 is not below
        // 30. A negative gap, from a clock going back, is never ignored.
        if (conjunto.Count == 1 && conjunto.Contains(ConstantesDaSincronizacao.GatilhoRedeVoltou)
            && _ultimaRedeS is { } ultima && agoraS - ultima >= 0 && agoraS - ultima < IntervaloRedeS)
            return new DecisaoDoAgendador(DecisaoDoAgendador.Ignorado);
        // The stamp moves only when the request was not ignored, so a burst of ignored requests
        // does not push the window forward.
        if (conjunto.Contains(ConstantesDaSincronizacao.GatilhoRedeVoltou)) _ultimaRedeS = agoraS;

        if (EmCurso)
        {
            (_pendente ??= new global::System.Collections.Generic.SortedSet<string>(
                global::System.StringComparer.Ordinal)).UnionWith(conjunto);
            return new DecisaoDoAgendador(DecisaoDoAgendador.Pendente);
        }
        EmCurso = true;
        return new DecisaoDoAgendador(DecisaoDoAgendador.Rodar, conjunto.ToList());
    }

    /// <summary>A passada terminou: o pedido que entrou enquanto ela rodava
    /// vira a próxima (a "próxima carga"); nada ⇒ o agendador dorme de novo.</summary>
    public DecisaoDoAgendador Terminou(long agoraS)
    {
        // EmCurso stays true here, so the pending set starts at once as the next pass with no idle
        // moment in between.
        if (_pendente is { } prox)
        {
            _pendente = null;
            return new DecisaoDoAgendador(DecisaoDoAgendador.Rodar, prox.ToList());
        }
        EmCurso = false;
        return new DecisaoDoAgendador(DecisaoDoAgendador.Livre);
    }
}

/// <summary>
/// O que uma passada do agendador DEU: <c>Ok</c> diz se ela deu certo;
/// <c>ErroDeRede</c> marca a passada que caiu por cancelamento ou por erro
/// de rede do Livro.
/// </summary>
public sealed record ResultadoDaPassada(
    bool Rodou,
    bool Ok,
    bool ErroDeRede,
    IReadOnlyList<string> Camadas,
    IReadOnlyList<string> Gatilhos,
    string? Falha = null,
    int Entregues = 0)
{
    // "ignorada" não é "falha": o pedido de retorno de rede chegou dentro do
    // intervalo mínimo e a passada nem rodou.
    public const string FalhaIgnorada = "ignorada";

    public bool IngeriuEvento { get; init; }

    public static ResultadoDaPassada DeIgnorada(IReadOnlyList<string> gatilhos)
        => new(false, false, false, global::System.Array.Empty<string>(), gatilhos, FalhaIgnorada);

    /// <summary>
    /// Ocupada also does not run, but its different Falha keeps it from counting as ignored.
    /// </summary>
    public bool Ignorada => !Rodou && Falha == FalhaIgnorada;

    public static ResultadoDaPassada Ocupada(IReadOnlyList<string> gatilhos)
        => new(false, false, false, global::System.Array.Empty<string>(), gatilhos, "PassadaOcupada");

    /// <summary>
    /// Rodou is true because the pass started and then failed. Falha carries the exception type
    /// name.
    /// </summary>
    public static ResultadoDaPassada Excecao(IReadOnlyList<string> gatilhos, global::System.Exception e)
        => new(true, false, e is global::System.OperationCanceledException or ErroDeRedeDoLivro,
               global::System.Array.Empty<string>(), gatilhos, e.GetType().Name);
}
