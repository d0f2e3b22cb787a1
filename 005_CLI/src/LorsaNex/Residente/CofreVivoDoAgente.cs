using LorsaNex.E2EE;

namespace LorsaNex.Residente;

/// <summary>O retrato imutável do cofre em uso: a conta, o cofre, o correio que anda com ele e
/// o selo do catálogo (nulo quando não há).</summary>
internal sealed record RetratoDoCofre(
    string Conta,
    LorsaNex.E2EE.Cofre Cofre,
    LorsaNex.E2EE.Correio Correio,
    LorsaNex.Catalogo.ISeloDoCatalogo? Selo)
{
    /// <summary>A época do retrato = a do cofre.</summary>
    public uint Epoca => Cofre.Eu.Epoca;
}

/// <summary>A vida do cofre do residente: a cada conferência o residente sonda a identidade
/// no disco e, se a conta mudou ou a época avançou, abre o cofre novo e troca cofre, correio e
/// selo juntos, sem reiniciar. Se o disco não der leitura, o cofre da sessão continua em uso e
/// a queixa vai para o registro, uma vez por texto.</summary>
internal sealed class CofreVivoDoAgente
{
    private readonly Lock _trava = new();
    private readonly Func<string> _conta;
    private readonly Func<string, (string Id, uint Epoca)?> _sondar;
    private readonly Func<string, Cofre?> _abrir;
    private readonly Action<string> _registrar;
    private readonly Func<string, string> _explicar;
    /// <summary>
    /// Written under the lock but read without it by Atual and by the no-account path, hence
    /// volatile.
    /// </summary>
    private volatile RetratoDoCofre? _atual;
    // A última queixa registrada: a mesma queixa repetida não volta ao registro.
    private string? _ultimaQueixa;

    /// <summary>Chamado depois de cada troca de cofre, com o retrato anterior e o novo.</summary>
    internal Action<RetratoDoCofre?, RetratoDoCofre>? AoTrocar { get; set; }

    /// <param name="conta">A conta da sessão atual.</param>
    /// <param name="sondar">Lê no disco a identidade (Id e época) da conta.</param>
    /// <param name="abrir">Abre o cofre da conta, ou nulo se não abrir.</param>
    /// <param name="registrar">O registro das mensagens.</param>
    /// <param name="explicar">O motivo de uma identidade que não abre.</param>
    internal CofreVivoDoAgente(
        Func<string> conta,
        Func<string, (string Id, uint Epoca)?> sondar,
        Func<string, Cofre?> abrir,
        Action<string>? registrar = null,
        Func<string, string>? explicar = null)
    {
        _explicar = explicar ?? (_ => "motivo nao informado");
        _conta = conta;
        _sondar = sondar;
        _abrir = abrir;
        _registrar = registrar ?? (_ => { });
    }

    internal RetratoDoCofre? Atual => _atual;

    /// <summary>A partida do residente: instala o cofre já aberto.</summary>
    internal RetratoDoCofre Instalar(Cofre cofre, string? conta = null, bool comSeloDoCatalogo = false)
    {
        var correio = new Correio(cofre);
        var novo = new RetratoDoCofre(conta, cofre, correio, comSeloDoCatalogo ? new LorsaNex.Catalogo.SeloPeloCofre(cofre) : null);
        lock (_trava) _atual = novo;
        return novo;
    }

    /// <summary>A conferência do pedido em andamento. Sem conta, mantém o cofre da sessão.
    /// <paramref name="origem"/> só rotula as queixas do registro.</summary>
    internal RetratoDoCofre? Conferir(string origem)
    {
        string? conta;
        // A provider that throws is treated the same as one that returns nothing.
        try { conta = _conta(); }
        catch (Exception) { conta = null; }
        // With no account, the session vault stays in use. A complaint is logged only when there
        // is no vault at all.
        if (string.IsNullOrEmpty(conta))
        {
            if (_atual is null)
                Queixar("COFRE — sem conta coerente (sessao gravada × em memoria × Livro); segue sem cofre.");
            return _atual;
        }
        using (_trava.EnterScope())
        {
            var atual = _atual;
            (string Id, uint Epoca)? ident;
            try { ident = _sondar(conta); }
            catch (Exception) { ident = null; }
            if (ident is null)
            {
                if (atual is null) Queixar("COFRE — identidade desta conta nao legivel no disco (" + Explicar(conta) + "); segue sem cofre.");
                else Queixar($"COFRE — identidade no disco ilegivel agora ({origem}); " +
                    $"mantido o cofre da epoca {atual.Epoca}.");
                return atual;
            }
            // Ids are compared ignoring case.
            var mesmoCofre = atual is not null
                && string.Equals(atual.Cofre.Eu.Id, ident.Value.Id, StringComparison.OrdinalIgnoreCase);
            // The same Id with an epoch that has not advanced keeps the vault. For example, disk
            // epoch 3 against 5 in use logs one complaint. An equal epoch clears the last
            // complaint, so a later identical problem is logged again.
            if (mesmoCofre && ident.Value.Epoca <= atual!.Epoca)
            {
                // Disco com época menor que a do cofre aberto: mantém a em uso e avisa.
                if (ident.Value.Epoca < atual.Epoca)
                    Queixar($"COFRE — disco diz epoca {ident.Value.Epoca}, abaixo da {atual.Epoca} em uso " +
                        $"({origem}); mantida a {atual.Epoca}.");
                else _ultimaQueixa = null;
                return atual;
            }
            Cofre? cofre;
            try { cofre = _abrir(conta); }
            catch (Exception) { cofre = null; }
            if (cofre is null)
            {
                Queixar($"COFRE — epoca {ident.Value.Epoca} no disco, mas o cofre nao abriu ({Explicar(conta)}); " +
                    (atual is null ? "segue sem cofre." : $"mantido o da epoca {atual.Epoca}."));
                return atual;
            }
            // The disk can announce a higher epoch than the vault that actually opens. If the
            // opened vault has the same Id and is not newer, nothing is swapped.
            if (mesmoCofre && cofre.Eu.Epoca <= atual!.Epoca
                && string.Equals(cofre.Eu.Id, atual.Cofre.Eu.Id, StringComparison.OrdinalIgnoreCase))
                return atual;
            // Unlike Instalar, a swapped-in snapshot always carries a catalog seal.
            var novo = new RetratoDoCofre(conta, cofre, new Correio(cofre), new LorsaNex.Catalogo.SeloPeloCofre(cofre));
            _atual = novo;
            _ultimaQueixa = null;
            // Only the first 8 characters of the account reach the log.
            var c = conta.Length <= 8 ? conta : conta[..8];
            _registrar(atual is null
                ? $"COFRE — aberto na epoca {novo.Epoca} (conta {c})"
                : $"COFRE — época atualizada de {atual.Epoca} para {novo.Epoca} (conta {c})");
            // The swap is already published. A failing consumer is logged and does not undo it.
            try { AoTrocar?.Invoke(atual, novo); }
            catch (Exception erro) { _registrar("COFRE — troca aplicada, mas um consumidor falhou (" + erro.GetType().Name + ")."); }
            return novo;
        }
    }

    /// <summary>O motivo de uma identidade que não abre, para o registro.</summary>
    private string Explicar(string conta)
    {
        // A null explanation is replaced with the default text.
        try { return _explicar(conta) ?? "motivo nao informado"; }
        catch (Exception erro) { return "explicacao falhou: " + erro.GetType().Name; }
    }

    private void Queixar(string linha)
    {
        // Only consecutive repeats are suppressed. Two alternating complaints are both logged
        // every time.
        if (linha == _ultimaQueixa) return;
        _ultimaQueixa = linha;
        _registrar(linha);
    }
}
