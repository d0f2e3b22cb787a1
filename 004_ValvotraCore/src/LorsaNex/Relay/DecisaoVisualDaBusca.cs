namespace LorsaNex.Relay;

using LorsaNex.Par;

/// <summary>
/// Decide, antes de mandar a busca, se cada destino recebe o pedido da parte visual:
/// fora do filtro, omitida; destino vermelho, omitido; verde com suporte anunciado,
/// incluída; verde sem suporte, omitida; no mais, fica pendente até a presença se resolver.
/// </summary>
internal static class DecisaoVisualDaBusca
{
    internal static DecisaoVisual Decidir(FiltroDeConteudo filtro, string corDoSemaforo, bool? visualAnunciado)
    {
        if (!RegraDaBuscaVisual.PedirVisual(filtro)) return DecisaoVisual.OmitirFiltro;
        if (corDoSemaforo == "vermelho") return DecisaoVisual.OmitirOffline;
        if (corDoSemaforo == "verde")
            return visualAnunciado switch
            {
                true => DecisaoVisual.Incluir,
                false => DecisaoVisual.OmitirSemSuporte,
                null => DecisaoVisual.Pendente,
            };
        return DecisaoVisual.Pendente;
    }
}

internal sealed record ResolucaoVisual(Guid Destino, bool Perguntar, bool Visual, string Evento);

internal sealed class EsperaVisualDaBusca
{
    internal static readonly TimeSpan PrazoPadrao = TimeSpan.FromSeconds(8);

    private readonly Lock _trava = new();
    private readonly HashSet<Guid> _pendentes = [];
    private readonly Func<DateTimeOffset> _agora;
    private readonly TimeSpan _prazo;
    private readonly Action<string>? _diagnostico;
    private int _geracao;
    private FiltroDeConteudo _filtro;
    private DateTimeOffset _abertaEm;

    internal EsperaVisualDaBusca(
        Action<string>? diagnostico = null,
        TimeSpan? prazo = null,
        Func<DateTimeOffset>? agora = null)
    {
        _diagnostico = diagnostico;
        _prazo = prazo ?? PrazoPadrao;
        _agora = agora ?? (static () => DateTimeOffset.UtcNow);
    }

    internal int Geracao { get { using var _ = _trava.EnterScope(); return _geracao; } }
    internal int Pendentes { get { using var _ = _trava.EnterScope(); return _pendentes.Count; } }

    /// <summary>
    /// Inicia a geração antes de mandar qualquer ida. Presença pronta e passe de visual
    /// ficam gravados antes do primeiro pedido.
    /// </summary>
    internal int Abrir(
        IEnumerable<(Guid Destino, DecisaoVisual Decisao)> destinos,
        FiltroDeConteudo filtro = FiltroDeConteudo.Todos)
    {
        List<string> linhas = [];
        int geracao;
        using (_trava.EnterScope())
        {
            CancelarSobTrava(linhas);
            geracao = ++_geracao;
            _filtro = filtro;
            _abertaEm = _agora();
            linhas.Add(DiagnosticoDaBusca.Linha(geracao, destino: null, evento: "consulta-iniciada"));
            foreach (var (destino, decisao) in destinos)
            switch (decisao)
            {
                case DecisaoVisual.Incluir:
                    linhas.Add(DiagnosticoDaBusca.Linha(geracao, destino, "presenca-pronta"));
                    linhas.Add(DiagnosticoDaBusca.Linha(geracao, destino, "visual-incluida"));
                    break;
                case DecisaoVisual.Pendente:
                    _pendentes.Add(destino);
                    linhas.Add(DiagnosticoDaBusca.Linha(geracao, destino, "presenca-pendente"));
                    break;
                case DecisaoVisual.OmitirOffline:
                    linhas.Add(DiagnosticoDaBusca.Linha(geracao, destino, "visual-omitida-offline"));
                    break;
                case DecisaoVisual.OmitirSemSuporte:
                    linhas.Add(DiagnosticoDaBusca.Linha(geracao, destino, "presenca-pronta"));
                    linhas.Add(DiagnosticoDaBusca.Linha(geracao, destino, "visual-omitida-sem-suporte"));
                    break;
                default:
                    linhas.Add(DiagnosticoDaBusca.Linha(geracao, destino, "visual-omitida-filtro"));
                    break;
            }
        }
        Anotar(linhas);
        return geracao;
    }

    internal IReadOnlyList<ResolucaoVisual> Reavaliar(
        int geracao,
        Func<Guid, (string Cor, bool? Visual)> estado)
    {
        List<ResolucaoVisual> resolucoes = [];
        List<string> linhas = [];
        using (_trava.EnterScope())
        {
            if (geracao != _geracao || _pendentes.Count == 0) return resolucoes;
            bool expirou = _agora() - _abertaEm >= _prazo;
            foreach (var destino in _pendentes.ToArray())
            {
                var (cor, visual) = estado(destino);
                ResolucaoVisual? resolvida = DecisaoVisualDaBusca.Decidir(_filtro, cor, visual) switch
                {
                    DecisaoVisual.Incluir => new(destino, true, true, "visual-incluida"),
                    DecisaoVisual.OmitirSemSuporte => new(destino, true, false, "visual-omitida-sem-suporte"),
                    DecisaoVisual.OmitirOffline => new(destino, false, false, "visual-omitida-offline"),
                    DecisaoVisual.OmitirFiltro => new(destino, true, false, "visual-omitida-filtro"),
                    _ when expirou => new(destino, true, false, "visual-timeout"),
                    _ => null,
                };
                if (resolvida is null) continue;
                _pendentes.Remove(destino);
                resolucoes.Add(resolvida);
                linhas.Add(DiagnosticoDaBusca.Linha(geracao, destino, resolvida.Evento));
            }
        }
        Anotar(linhas);
        return resolucoes;
    }

    /// <summary>
    /// O que ainda resta do prazo total da busca por imagem desta geração para o destino;
    /// zero quando a geração já não é a vigente (a resposta tardia não ganha outra chance).
    /// </summary>
    internal TimeSpan OrcamentoRestante(int geracao, Guid destino, DateTimeOffset agora)
    {
        using var _ = _trava.EnterScope();
        if (geracao != _geracao) return TimeSpan.Zero;
        var restante = SegundaChanceDaBuscaVisual.PrazoTotal - (agora - _abertaEm);
        return restante > TimeSpan.Zero ? restante : TimeSpan.Zero;
    }

    /// <summary>
    /// A pausa antes de repetir a pergunta ao destino: espera, sem passar do que resta do
    /// prazo; geração já substituída não espera nada.
    /// </summary>
    internal Task AguardarAberturaDoângulo(int geracao, Guid destino, TimeSpan espera)
    {
        var restante = OrcamentoRestante(geracao, destino, _agora());
        if (restante <= TimeSpan.Zero) return Task.CompletedTask;
        return Task.Delay(espera < restante ? espera : restante);
    }

    /// <summary>Invalida respostas antigas antes de começar outra consulta.</summary>
    internal void Cancelar()
    {
        List<string> linhas = [];
        using (_trava.EnterScope()) CancelarSobTrava(linhas);
        Anotar(linhas);
    }

    private void CancelarSobTrava(List<string> linhas)
    {
        foreach (var destino in _pendentes)
            linhas.Add(DiagnosticoDaBusca.Linha(_geracao, destino, "cancelada-nova-geracao"));
        _pendentes.Clear();
    }

    private void Anotar(List<string> linhas)
    {
        if (_diagnostico is not null)
            foreach (var linha in linhas) _diagnostico(linha);
    }
}
