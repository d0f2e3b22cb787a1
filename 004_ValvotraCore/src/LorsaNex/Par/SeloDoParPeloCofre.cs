using LorsaNex.E2EE;
using static LorsaNex.E2EE.Derivacao;

namespace LorsaNex.Par;

/// <summary>
/// A fiação do Valvotra entre o que decide (<see cref="SessaoMultiPar"/>) e o que sabe
/// (<see cref="Cofre"/>): abre e fecha as sessões que cada conexão negociou, sela e abre os
/// envelopes com a chave daquela — e as tira embora logo que a conexão ou o par some.
/// </summary>
internal sealed class SeloDoParPeloCofre : ISeloDoPar
{
    private readonly Cofre _cofre;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<(string Id, string Sid), SessaoGuardada> _sessoes;

    public SeloDoParPeloCofre(Cofre cofre)
    {
        _cofre = cofre;
        _sessoes = new System.Collections.Concurrent.ConcurrentDictionary<(string Id, string Sid), SessaoGuardada>();
    }

    /// <summary>Sessões abertas agora.</summary>
    internal int SessoesAbertas => _sessoes.Count;

    public bool Confiavel(string valvotraId)
    {
        try
        {
            _cofre.ChavesPara(IdDoFio.Canonico(valvotraId));
            return true;
        }
        catch (ErroDoCofre)
        {
            return false;
        }
    }

    /// <summary>Sela a negociação de sessão com a chave permanente do par.</summary>
    public (byte[] Nonce, byte[] Cifrado) SelarNegociacao(byte[] claro, byte[] aad, string paraId) =>
        _cofre.Selar(claro, aad, IdDoFio.Canonico(paraId));

    /// <summary>Abre a negociação de sessão com a chave permanente do par.</summary>
    public byte[] AbrirNegociacao(byte[] nonce, byte[] cifrado, byte[] aad, string deId) =>
        _cofre.Abrir(nonce, cifrado, aad, IdDoFio.Canonico(deId));

    public void AbrirSessao(string id, Efemero efemero, byte[] publicaEfemeraDele, string sid)
    {
        var canonico = IdDoFio.Canonico(id);
        var sidCanonico = SidCanonico(sid) ?? throw new ErroDoSeloDoPar("sid de sessão inválido");
        var chave = (canonico, sidCanonico);
        if (_sessoes.ContainsKey(chave))
            throw new ErroDoSeloDoPar("sessão duplicada para " + canonico);
        var chaves = _cofre.ChavesDeSessao(canonico, efemero, publicaEfemeraDele, sid);
        var fixado = _cofre.Fixacao.Fixado(canonico) ?? throw new ErroDoSeloDoPar("sem fixação para " + canonico);
        var guardada = new SessaoGuardada(chaves, fixado.Epoca, [.. fixado.Chave]);
        if (!_sessoes.TryAdd(chave, guardada))
            throw new ErroDoSeloDoPar("sessão duplicada para " + canonico);
    }

    public bool TemSessao(string id, string sid) =>
        SidCanonico(sid) is { } sidCanonico && _sessoes.ContainsKey((IdDoFio.Canonico(id), sidCanonico));

    public (byte[] Nonce, byte[] Cifrado) SelarControle(byte[] claro, byte[] aad, string paraId, string sid) =>
        _cofre.Selar(claro, aad, DeSessao(paraId, sid).ParaSelar);

    public byte[] AbrirControle(byte[] nonce, byte[] cifrado, byte[] aad, string deId, string sid) =>
        _cofre.Abrir(nonce, cifrado, aad, DeSessao(deId, sid).ParaAbrir);

    public (byte[] Nonce, byte[] Cifrado) SelarArquivo(byte[] claro, byte[] aad, string paraId, string sid) =>
        _cofre.SelarSemCompressao(claro, aad, DeSessao(paraId, sid).ParaSelar);

    public byte[] AbrirArquivo(byte[] nonce, byte[] cifrado, byte[] aad, string deId, string sid) =>
        _cofre.AbrirSemCompressao(nonce, cifrado, aad, DeSessao(deId, sid).ParaAbrir);

    public void EncerrarSessao(string id, string sid)
    {
        if (SidCanonico(sid) is { } sidCanonico)
            _sessoes.TryRemove((IdDoFio.Canonico(id), sidCanonico), out _);
    }

    public void EncerrarTodasAsSessoesDoPar(string id)
    {
        var canonico = IdDoFio.Canonico(id);
        foreach (var chave in _sessoes.Keys)
            if (chave.Id == canonico)
                _sessoes.TryRemove(chave, out _);
    }

    public void EncerrarTodasAsSessoes() => _sessoes.Clear();

    /// <summary>
    /// Encerra toda sessão do par cuja fixação de agora não é mais a guardada em
    /// <see cref="SessaoGuardada"/> ao abrir — época ou chave diferentes, ou fixação ausente —
    /// e devolve os pares afetados.
    /// </summary>
    internal IReadOnlyList<string> EncerrarSessoesInvalidadasPelaFixacao()
    {
        var parados = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (chave, guardada) in _sessoes)
        {
            var fixadoAgora = _cofre.Fixacao.Fixado(chave.Id);
            if (fixadoAgora is null
                || fixadoAgora.Epoca != guardada.EpocaDele
                || !fixadoAgora.Chave.AsSpan().SequenceEqual(guardada.ChaveDele))
            {
                parados.Add(chave.Id);
            }
        }
        foreach (var id in parados)
            EncerrarTodasAsSessoesDoPar(id);
        return [.. parados];
    }

    private ChavesDoPar DeSessao(string id, string sid)
    {
        var canonico = IdDoFio.Canonico(id);
        var sidCanonico = SidCanonico(sid);
        if (sidCanonico is null || !_sessoes.TryGetValue((canonico, sidCanonico), out var g))
            throw new ErroDoSeloDoPar("sem chaves de sessão para " + canonico + " nesta conexão");

        return g.Chaves;
    }

    private static string? SidCanonico(string? sid) =>
        Guid.TryParseExact(sid, "D", out var valor) ? valor.ToString() : null;

    private sealed record SessaoGuardada(ChavesDoPar Chaves, uint EpocaDele, byte[] ChaveDele);
}

/// <summary>
/// Erro do lado do Valvotra de selar ou abrir: sessão inexistente ou duplicada, sid inválido
/// ou fixação ausente.
/// </summary>
internal sealed class ErroDoSeloDoPar(string mensagem) : Exception(mensagem);
