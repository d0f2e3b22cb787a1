namespace Valvotra.Autorizacao;

/// <summary>
/// <b>Quando</b> consultar o Livro: decide, sobre os motivos e a última consulta, se a consulta
/// dos aparelhos e a da avaliação estão devidas, e qual o intervalo do laço.
/// </summary>
public static class PoliticaDeConsultasDoLivro {
    /// <summary>Retenção da consulta dos aparelhos (<b>30 min</b>): fora de
    /// <see cref="MotivosImediatosAparelhos"/> vale para todo motivo, em qualquer plano.</summary>
    public const long IntervaloAparelhosS = 30 * 60;
    /// <summary>Retenção da consulta dos aparelhos enquanto a tela de aparelhos está aberta (motivo
    /// <see cref="TelaAguardando"/>): 60 s.</summary>
    public const long IntervaloTelaAparelhosS = 60;
    /// <summary>Retenção da consulta da <b>avaliação</b>: 30 min desde a última.</summary>
    public const long IntervaloAvaliacaoS = 30 * 60;

    /// <summary>Intervalo do laço de <b>primeiro plano</b>: 60 s.</summary>
    public const long LacoPrimeiroPlanoS = 60;
    /// <summary>Laço <b>aguardando resposta</b>: 10 s, por até <see cref="JanelaAguardandoS"/>.</summary>
    public const long LacoAguardandoS = 10;
    /// <summary>Teto da janela de cadência rápida: além de 15 min aguardando, o laço segue com a
    /// cadência normal de 60 s.</summary>
    public const long JanelaAguardandoS = 900;
    /// <summary>Intervalo do laço em <b>segundo plano</b>: 15 min.</summary>
    public const long LacoSegundoPlanoS = 15 * 60;
    /// <summary>Retenção da antecipação por <b>presença</b>: 5 s desde a última consulta.</summary>
    public const long IntervaloPresencaS = 5;
    /// <summary>Retenção da antecipação por presença <b>por instância</b>: 60 s desde o último
    /// pedido daquela instância.</summary>
    public const long IntervaloPresencaIdS = 60;

    /// <summary>Motivo da primeira consulta.</summary>
    public const string Partida = "partida";

    /// <summary>Motivo: tela de aparelhos aberta.</summary>
    public const string TelaAbriu = "tela_abriu";
    /// <summary>Motivo: tela de aparelhos aberta e aguardando, retida por
    /// <see cref="IntervaloTelaAparelhosS"/>.</summary>
    public const string TelaAguardando = "tela_aguardando";
    /// <summary>Motivo: entrada de um evento.</summary>
    public const string IngeriuEvento = "ingeriu_evento";
    /// <summary>Motivo: presença de uma instância que não se reconhece.</summary>
    public const string PresencaDesconhecida = "presenca_desconhecida";

    /// <summary>Motivo: uma <b>ação na conta</b>.</summary>
    public const string AcaoNaConta = "acao_na_conta";
    /// <summary>Motivo: envio <b>periódico</b>.</summary>
    public const string Periodico = "periodico";
    /// <summary>Motivo: consulta <b>completa</b>.</summary>
    public const string Completa = "completa";
    /// <summary>Resultado da própria avaliação que pede nova consulta.</summary>
    public const string ResultadoAvaliacao = "avaliacao";

    /// <summary>Vencido quando não há última consulta, o intervalo passou ou o relógio voltou
    /// atrás.</summary>
    public static bool Vencido(long agoraS, long? ultimaS, long intervaloS) =>
        ultimaS is not { } s || agoraS - s >= intervaloS || agoraS < s;

    /// <summary>
    /// A consulta dos <b>aparelhos</b> está devida? Os motivos de
    /// <see cref="MotivosImediatosAparelhos"/> saem sempre; com a tela aguardando vale
    /// <see cref="IntervaloTelaAparelhosS"/>, fora disso <see cref="IntervaloAparelhosS"/> desde a
    /// última consulta feita por qualquer motivo.
    /// </summary>
    public static bool ConsultarAparelhos(long agoraS, long? ultimaS, IEnumerable<string> motivos)
    {
        HashSet<string> m = new(motivos, StringComparer.Ordinal);
        // Any immediate reason wins over both holds, even while the screen is waiting.
        if (m.Overlaps(MotivosImediatosAparelhos)) return true;
        // A waiting screen shortens the hold to 60 s from the last query made for any reason.
        // Example: last at 1000 → held at 1059, due at 1060.
        if (m.Contains(TelaAguardando)) return Vencido(agoraS, ultimaS, IntervaloTelaAparelhosS);
        return Vencido(agoraS, ultimaS, IntervaloAparelhosS);
    }

    /// <summary>
    /// A consulta da <b>avaliação</b> está devida? <see cref="Partida"/> e <see cref="Completa"/>
    /// saem sempre, assim como sem último resultado ou com o <see cref="ResultadoAvaliacao"/>;
    /// fora disso vale <see cref="IntervaloAvaliacaoS"/> desde a última.
    /// </summary>
    public static bool ConsultarAvaliacao(long agoraS, long? ultimaS, string? ultimoResultado,
        IEnumerable<string> motivos)
    {
        HashSet<string> m = new(motivos, StringComparer.Ordinal);
        if (m.Contains(Partida) || m.Contains(Completa)) return true;
        // With no previous result the evaluation is due whatever the time, even when a last query
        // time exists.
        if (ultimoResultado == null || ultimoResultado == ResultadoAvaliacao) return true;
        return Vencido(agoraS, ultimaS, IntervaloAvaliacaoS);
    }

    /// <summary>
    /// Intervalo do laço. <b>Em segundo plano</b> vale <see cref="LacoSegundoPlanoS"/> (ou
    /// <see cref="LacoPrimeiroPlanoS"/> com P2P ativo); em <b>primeiro plano</b> vale
    /// <see cref="LacoAguardandoS"/> enquanto aguarda há menos de <see cref="JanelaAguardandoS"/>,
    /// senão <see cref="LacoPrimeiroPlanoS"/>.
    /// </summary>
    public static long IntervaloDoLaco(long agoraS, bool primeiroPlano, long? aguardandoDesdeS, bool p2pAtivo = false)
    {
        // In the background the waiting state is ignored.
        if (!primeiroPlano) return p2pAtivo ? LacoPrimeiroPlanoS : LacoSegundoPlanoS;
        // The window counts from when waiting began, so a start in the future gives negative
        // elapsed and falls to the normal 60 s. Example: waiting since 100: now 999 → 10 s; now
        // 1000 → 60 s.
        if (aguardandoDesdeS is { } inicio && agoraS - inicio >= 0 && agoraS - inicio < JanelaAguardandoS)
            return LacoAguardandoS;
        return LacoPrimeiroPlanoS;
    }

    /// <summary>
    /// Devolve as instâncias presentes que o Livro não conhece e que pedem a consulta, fora as já
    /// pedidas há menos de <see cref="IntervaloPresencaIdS"/> (<paramref name="jaPedidos"/> guarda
    /// o último pedido de cada instância). Vazio quando nada pede consulta ou quando a última
    /// consulta foi há menos de <see cref="IntervaloPresencaS"/>.
    /// </summary>
    public static IReadOnlyList<string> AnteciparPorPresenca(long agoraS, long? ultimaS,
        IEnumerable<string> presentes, IEnumerable<string> conhecidos,
        IReadOnlyDictionary<string, long> jaPedidos)
    {
        // The sorted set collapses duplicate ids and gives ordinal order, so the result does not
        // depend on the input order.
        SortedSet<string> grupo = new(presentes, StringComparer.Ordinal);
        grupo.ExceptWith(conhecidos);
        // An instance asked within the last 60 s is dropped. A request time later than now (the
        // clock went back) counts as expired, so that instance is asked for again. Example: asked
        // at 1000, now 1059 → dropped; now 1060 → kept.
        grupo.RemoveWhere(i => jaPedidos.TryGetValue(i, out long pedido) && !Vencido(agoraS, pedido, IntervaloPresencaIdS));
        if (grupo.Count == 0) return Array.Empty<string>();
        // The 5 s hold applies only once the group is non-empty. A last query in the future
        // (negative elapsed) does not hold. Example: last at 200, now 204 → empty; now 205 → the
        // group.
        if (ultimaS is { } u && agoraS - u >= 0 && agoraS - u < IntervaloPresencaS) return Array.Empty<string>();
        return [.. grupo];
    }

    /// <summary>Motivos de consulta imediata dos aparelhos: tiram a consulta de qualquer
    /// retenção.</summary>
    public static readonly IReadOnlySet<string> MotivosImediatosAparelhos =
        new HashSet<string>(StringComparer.Ordinal) { Partida, TelaAbriu, IngeriuEvento, PresencaDesconhecida, AcaoNaConta };
}

/// <summary>
/// A consulta dos <b>aparelhos</b>: guarda a última consulta, a partida e os motivos marcados, e
/// decide cada leva pela <see cref="PoliticaDeConsultasDoLivro"/>.
/// </summary>
/// <remarks>Estado interno sob uma trava.</remarks>
public sealed class ConsultaDeAparelhos
{
    private readonly Func<long> _agoraS;
    private readonly Lock _trava = new();
    private readonly HashSet<string> _marcados = new(StringComparer.Ordinal);
    private bool _partiu;
    private long? _ultimaS;

    /// <summary>
    /// O instante da última consulta dos aparelhos, em segundos unix.
    /// </summary>
    public long? UltimaS { get { lock (_trava) return _ultimaS; } }

    public ConsultaDeAparelhos(Func<long>? agoraS = null)
    {
        // The default clock is wall-clock UTC in unix seconds and can step back. Vencido treats
        // that as due.
        _agoraS = agoraS ?? (static () => DateTimeOffset.UtcNow.ToUnixTimeSeconds());
    }

    /// <summary>
    /// Marca um motivo para a próxima decisão.
    /// </summary>
    public void Marcar(string motivo)
    {
        lock (_trava) _marcados.Add(motivo);
    }

    /// <summary>
    /// A decisão desta leva, sobre os <paramref name="motivos"/> na mão, os marcados e, na primeira
    /// vez, o motivo <see cref="PoliticaDeConsultasDoLivro.Partida"/>.
    /// </summary>
    public Decisao Decidir(IEnumerable<string> motivos)
    {
        lock (_trava)
        {
            List<string> lista = new();
            // Partida goes only into the first decision of this instance, at the head of the list.
            // _partiu stays set even if that query never went out, which is why NaoConsultou does
            // not re-mark it.
            if (!_partiu) { _partiu = true; lista.Add(PoliticaDeConsultasDoLivro.Partida); }
            // Reasons in hand come before marked ones, and ordinal duplicates keep the first.
            // Example: first call with ["periodico","tela_abriu"] and marked {"tela_abriu"} →
            // ["partida","periodico","tela_abriu"].
            foreach (string? m in motivos.Concat(_marcados))
                if (!lista.Contains(m, StringComparer.Ordinal)) lista.Add(m);
            // Deciding neither clears the marked reasons nor moves the last query. The caller
            // reports the outcome through Consultou or NaoConsultou.
            return new Decisao(
                PoliticaDeConsultasDoLivro.ConsultarAparelhos(_agoraS(), _ultimaS, lista),
                lista);
        }
    }

    /// <summary>
    /// Registra uma consulta dos aparelhos realizada: a retenção recomeça nela e todos os motivos
    /// marcados saem.
    /// </summary>
    public void Consultou()
    {
        lock (_trava)
        {
            _ultimaS = _agoraS();
            _marcados.Clear();
        }
    }

    /// <summary>
    /// Registra a consulta da decisão <paramref name="d"/>: a retenção recomeça nela e saem só os
    /// motivos da decisão; os marcados depois dela ficam para a próxima.
    /// </summary>
    /// <param name="d">A decisão desta leva: consultar e a lista de motivos do envio.</param>
    public void Consultou(Decisao d)
    {
        lock (_trava)
        {
            _ultimaS = _agoraS();
            // Only the decision's reasons leave. A reason marked after the decision and not in it
            // stays for the next one.
            foreach (string m in d.Motivos) _marcados.Remove(m);
        }
    }

    /// <summary>
    /// A consulta decidida não saiu: os motivos imediatos da decisão, fora a partida, voltam a
    /// marcados.
    /// </summary>
    public void NaoConsultou(Decisao d)
    {
        // Non-immediate reasons are not re-marked and are lost with the decision.
        lock (_trava)
        foreach (string m in d.Motivos)
            if (m != PoliticaDeConsultasDoLivro.Partida
                && PoliticaDeConsultasDoLivro.MotivosImediatosAparelhos.Contains(m))
                _marcados.Add(m);
    }

    /// <summary>
    /// Esquece a última consulta e os motivos marcados: a próxima decisão não tem retenção.
    /// </summary>
    public void Esquecer()
    {
        lock (_trava)
        {
            _ultimaS = null;
            _marcados.Clear();
        }
    }

    /// <summary>
    /// A decisão de uma leva da consulta dos aparelhos: consultar e a lista de motivos do envio.
    /// </summary>
    public readonly record struct Decisao(bool Consultar, IReadOnlyList<string> Motivos)
    {
        /// <summary>Forma do contrato: <c>consultar(motivo+…)</c>.</summary>
        public string Texto =>
            (Consultar ? "consultar" : "adiada") + "(" + string.Join("+", Motivos) + ")";
    }
}
