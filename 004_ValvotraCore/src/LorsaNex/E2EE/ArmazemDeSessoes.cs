using System.Security.Cryptography;

namespace LorsaNex.E2EE;

/// <summary>
/// Sessões deste aparelho: o efêmero de quem acordou com ele e o acordo que saiu disso.
/// </summary>
/// <remarks>
/// O <c>sid</c> nasce aleatório e, na resposta, volta exatamente como veio: nunca dá para
/// adivinhar o da vez seguinte.
/// </remarks>
public sealed class ArmazemDeSessoes
{
    /// <summary>
    /// Keyed by sid. A sid appears at most once: Aceitar refuses a sid that is already present.
    /// </summary>
    private readonly Dictionary<string, Sessao> _porSid;
    private readonly Lock _trava;

    public ArmazemDeSessoes(LimitesDaSessao? limites = null)
    {
        Limites = limites ?? LimitesDaSessao.Padrao;
        _porSid = [];
        _trava = new Lock();
    }

    public LimitesDaSessao Limites { get; }

    /// <summary>16 bytes aleatórios, em base64. É autenticado, não segredo.</summary>
    public static string NovoSid() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));

    /// <summary>
    /// Inicia um acordo deste aparelho: gera o efêmero e guarda a sessão pendente.
    /// </summary>
    /// <remarks>
    /// Guardar o efêmero de <b>cada</b> abertura deixaria um cliente bisbilhoteiro drenar a
    /// memória do agente sem nunca pagar o acordo. Por isso, antes de abrir uma nova, podam-se
    /// as sessões do mesmo par que não caberiam em <see cref="LimitesDaSessao.SessoesPorPar"/> —
    /// da mais velha para a mais nova.
    /// </remarks>
    public Sessao Iniciar(string par, DateTimeOffset? agora = null)
    {
        var momento = agora ?? DateTimeOffset.UtcNow;
        // Expired sessions go first, so they neither count toward the per-pair limit nor get
        // returned. Limpar takes the lock itself, so it runs before this method enters the lock.
        Limpar(momento);
        using var _ = _trava.EnterScope();
        PodarPar(par);
        var sessao = new Sessao(NovoSid(), par, euIniciei: true, new Efemero(), momento);
        _porSid[sessao.Sid] = sessao;
        return sessao;
    }

    private void PodarPar(string par)
    {
        // Every session of the pair is counted here, live or pending, oldest first.
        var pendentes = _porSid.Values.Where(x => x.Par == par)
            .OrderBy(x => x.CriadaEm).ToList();
        // This frees room for the session about to be added. With 5 sessions and SessoesPorPar 3,
        // excesso runs 2, 1, 0 and removes the three oldest. Two remain, plus the new one makes 3.
        // Below the limit, excesso is negative and nothing is removed.
        for (var excesso = pendentes.Count - Limites.SessoesPorPar; excesso >= 0; excesso--)
        {
            pendentes[excesso].Apagar();
            _porSid.Remove(pendentes[excesso].Sid);
        }
    }

    /// <summary>
    /// A outra ponta: registra a sessão que nasceu de uma abertura recebida.
    /// </summary>
    /// <remarks>
    /// Null se o <c>sid</c> já existe.
    /// </remarks>
    public Sessao? Aceitar(string sid, string par, DateTimeOffset? agora = null)
    {
        var momento = agora ?? DateTimeOffset.UtcNow;
        Limpar(momento);
        using var _ = _trava.EnterScope();
        // The duplicate check comes before PodarPar, so a repeated sid never evicts the pair's
        // other sessions.
        if (_porSid.ContainsKey(sid)) return null;
        PodarPar(par);
        var sessao = new Sessao(sid, par, euIniciei: false, new Efemero(), momento);
        _porSid[sid] = sessao;
        return sessao;
    }

    public Sessao? PorSid(string sid, DateTimeOffset? agora = null)
    {
        var momento = agora ?? DateTimeOffset.UtcNow;
        Limpar(momento);
        using var _ = _trava.EnterScope();
        return _porSid.TryGetValue(sid, out var sessao) ? sessao : null;
    }

    /// <summary>A sessão viva mais recente do par, para quem quer responder sem guardar o sid.</summary>
    public Sessao? Viva(string par, DateTimeOffset? agora = null)
    {
        var momento = agora ?? DateTimeOffset.UtcNow;
        Limpar(momento);
        using var _ = _trava.EnterScope();
        // Pending sessions are skipped. With no live session for the pair, MaxBy yields null.
        return _porSid.Values.Where(x => x.Par == par && x.Estado == EstadoDaSessao.Viva)
            .MaxBy(x => x.CriadaEm);
    }

    /// <summary>Derruba uma sessão e zera o que ela ainda guarda.</summary>
    public void Destruir(string sid)
    {
        Sessao? sessao;
        // The session leaves the map under the lock, and its contents are wiped only after the
        // lock is released. Once wiping starts, no lookup can return it.
        using (_trava.EnterScope()) _porSid.Remove(sid, out sessao);
        sessao?.Apagar();
    }

    /// <summary>O par foi esquecido: tudo que ele tinha com este aparelho cai junto.</summary>
    public void DestruirDoPar(string par)
    {
        List<Sessao> fora;
        using (_trava.EnterScope())
        {
            fora = _porSid.Values.Where(x => x.Par == par).ToList();
            foreach (var sessao in fora) _porSid.Remove(sessao.Sid);
        }
        foreach (var sessao in fora) sessao.Apagar();
    }

    /// <summary>Encerra todas as sessões — ao fechar o agente.</summary>
    public void DestruirTudo()
    {
        List<Sessao> todas;
        using (_trava.EnterScope())
        {
            todas = _porSid.Values.ToList();
            _porSid.Clear();
        }
        foreach (var sessao in todas) sessao.Apagar();
    }

    /// <summary>
    /// Auto-expiração das sessões.
    /// </summary>
    public void Limpar(DateTimeOffset? agora = null)
    {
        var momento = agora ?? DateTimeOffset.UtcNow;
        List<Sessao> fora;
        using (_trava.EnterScope())
        {
            // A pending session expires by age since creation. A live one expires by inactivity
            // since UltimoUso, or by absolute age. Reaching a limit exactly counts as expired.
            fora = _porSid.Values.Where(s => s.Estado == EstadoDaSessao.Pendente
                    ? momento - s.CriadaEm >= Limites.AcordoPendente
                    : momento - s.UltimoUso >= Limites.Inatividade ||
                      momento - s.CriadaEm >= Limites.IdadeAbsoluta)
                .ToList();
            foreach (var sessao in fora) _porSid.Remove(sessao.Sid);
        }
        foreach (var sessao in fora) sessao.Apagar();
    }

    public int Quantidade
    {
        get { using var _ = _trava.EnterScope(); return _porSid.Count; }
    }

    /// <summary>Sessões vivas no agora.</summary>
    public int QuantidadeViva
    {
        get { using var _ = _trava.EnterScope(); return _porSid.Values.Count(s => s.Estado == EstadoDaSessao.Viva); }
    }

    /// <summary>Sessões ainda na primeira volta do acordo.</summary>
    public int QuantidadePendente
    {
        get { using var _ = _trava.EnterScope(); return _porSid.Values.Count(s => s.Estado == EstadoDaSessao.Pendente); }
    }
}
