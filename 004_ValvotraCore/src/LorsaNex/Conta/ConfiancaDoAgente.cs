using LorsaNex.E2EE;
using Valvotra.Autorizacao;

namespace LorsaNex.Conta;

/// <summary>A credencial usada na leitura dos aparelhos — somente da conta cuja identidade este aparelho possui.</summary>
internal sealed record CredencialDaConta(string UserId, string AccessToken);

/// <summary>
/// A confiança E2EE do Agent: o material dos aparelhos da conta conferido contra a fixação
/// guardada no cofre local — o serviço só guarda o material.
///
/// O ritual é o mesmo de toda leitura do diretório: lê o material do serviço, cruza com as
/// fixações da conta, decide, confere debaixo da trava local se algo mudou e só então grava.
///
/// Sem rede nada acontece: a fixação que está no disco segue valendo para tudo o que já dependia
/// dela.
/// </summary>
internal sealed class ConfiancaDoAgente
{
    private readonly Func<CancellationToken, Task<CredencialDaConta?>> _credencial;
    private readonly IdentidadeDoAparelho _identidade;
    private readonly RegistroDeAparelhos _registro;
    private readonly Func<string, IdentidadeDoValvotra> _guarda;
    private readonly Action<string>? _registrar;
    private readonly Func<string, CacheDeAparelhos>? _cache;
    private readonly Func<IReadOnlyDictionary<string, FixacaoDaConta>>? _livro;

    /// <summary>A segurança de cada par da última leitura, por Valvotra ID.</summary>
    internal IReadOnlyDictionary<Guid, SegurancaDoPar> SegurancaDosPares { get; private set; }
        = new Dictionary<Guid, SegurancaDoPar>();

    /// <param name="credencial">A sessão desta CONTA — a que é dona da identidade — ou nulo se não há conta aberta.</param>
    /// <param name="identidade">O identificador estável deste aparelho.</param>
    /// <param name="registro">O REST do serviço.</param>
    /// <param name="guarda">A cadeia de custódia, da conta informada.</param>
    internal ConfiancaDoAgente(
        Func<CancellationToken, Task<CredencialDaConta?>> credencial,
        IdentidadeDoAparelho identidade,
        RegistroDeAparelhos registro,
        Func<string, IdentidadeDoValvotra> guarda,
        Action<string>? registrar = null,
        Func<string, CacheDeAparelhos>? cache = null,
        Func<IReadOnlyDictionary<string, FixacaoDaConta>>? livro = null)
    {
        _cache = cache;
        _livro = livro;
        _credencial = credencial;
        _identidade = identidade;
        _registro = registro;
        _guarda = guarda;
        _registrar = registrar;
    }

    /// <summary>O cache de uma conta, no caminho canônico.</summary>
    internal static CacheDeAparelhos CachePorConta(string userId) => new(userId: userId);

    /// <summary>A guarda SOMENTE LEITURA da conta, que nunca cria identidade nem grava.</summary>
    internal static IdentidadeDoValvotra GuardaSomenteLeitura(string userId) =>
        new(IdentidadeDoValvotra.CaminhoPadrao(userId), _ => null, IdentidadeDoValvotra.GuardaSomenteLeitura);

    /// <summary>Uma rodada: lê o diretório, fixa o que pôde fundado na evidência, decide.</summary>
    internal async Task<ResultadoDaConfianca> AplicarAsync(CancellationToken token)
    {
        CredencialDaConta? credencial;
        // An authentication error counts as no session. Other exceptions propagate to the caller.
        try { credencial = await _credencial(token); }
        catch (ErroDeAutenticacao) { return Narrar(ResultadoDaConfianca.SemSessao); }
        if (credencial == null) return Narrar(ResultadoDaConfianca.SemSessao);

        // O nosso Valvotra ID sai da custódia DESTA conta, somente leitura: a identidade é dela, e
        // o diretório é dela — sem identidade aqui, não há o que fixar.
        if (_identidade.LerParaUsuario(credencial.UserId) is not { } meuId) return Narrar(ResultadoDaConfianca.SemIdentidade);

        IReadOnlyList<AparelhoRegistrado> aparelhos;
        // A failed listing returns before the cache and the pinning are touched.
        try { aparelhos = await _registro.Listar(credencial.AccessToken, token); }
        catch (ErroDeRegistro) { return Narrar(ResultadoDaConfianca.ListagemFalhou); }
        // The cache is written before the empty check. An empty listing therefore marks every
        // cached device as out of the account. A failed write is ignored and does not stop the
        // round.
        _cache?.Invoke(credencial.UserId).Guardar(
            aparelhos.Select(a => new AparelhoLembrado(
                a.ValvotraId.ToString("d"), a.Nome, a.Apelido, a.Plataforma,
                SaiuDaConta: null)));

        // With no devices, nothing is judged, and SegurancaDosPares keeps the previous round.
        if (aparelhos.Count == 0) return Narrar(ResultadoDaConfianca.ListaVazia);

        return Narrar(JulgarEFixar(credencial.UserId, meuId, aparelhos));
    }

    private ResultadoDaConfianca JulgarEFixar(
        string userId,
        Guid meuId,
        IReadOnlyList<AparelhoRegistrado> aparelhos)
    {
        var resultado = ResultadoDaConfianca.SemIdentidade;
        // A trava da fixação desta conta (TravaDaFixacao, por userId): só um lugar por vez decide
        // e escreve a fixação. Quem chega enquanto outro mexe NÃO decidiu nada, e dizer que
        // decidiu seria mentir sobre o cofre.
        if (!TravaDaFixacao.Executar(userId, () =>
            {
                var guarda = _guarda(userId);
                var minha = guarda.AbrirSomenteLeitura(userId, meuId).Identidade;
                if (minha == null) { resultado = ResultadoDaConfianca.SemIdentidade; return; }
                // The key is disposed when the locked block ends, after Gravar.
                using var chave = minha.Chave;
                // O retrato de antes da decisão: se depois dela nada mudou, nada se grava nem se
                // narra o que não foi feito.
                var decisao = guarda.LerFixacao(minha);
                // The snapshot must be taken before Cofre and SegurancaDoPar.Aplicar can change
                // the pinning. Comparing after would always find no change.
                var retrato = TravaDaFixacao.Retrato(decisao);
                var cofre = new Cofre(minha, decisao);
                var pares = new Dictionary<Guid, SegurancaDoPar>();
                // With no livro supplied, the pinnings are looked up for this account.
                var fixacoesDoLivro = _livro?.Invoke() ?? CasaDoLivro.FixacoesOuNenhuma(userId, null);
                foreach (var aparelho in aparelhos)
                {
                    // This device never gets an entry in pares.
                    if (aparelho.ValvotraId == meuId)
                    {
                        continue;
                    }
                    // Devices without material are kept as SemMaterial rather than dropped, so
                    // they count toward the total that Narrar reports.
                    pares[aparelho.ValvotraId] = aparelho.Material is { } material
                        ? SegurancaDoPar.Aplicar(material, cofre, fixacoesDoLivro)
                        : new SegurancaDoPar.SemMaterial();
                }

                // Published inside the lock, before the change check. It is replaced even when
                // nothing is written or the disk refuses.
                SegurancaDosPares = pares;
                // Sem mudança de confiança local, sem gravar: a malha assinada que alimentou `pares` vale só
                // nesta leitura.
                if (string.Equals(retrato, TravaDaFixacao.Retrato(cofre.Fixacao), StringComparison.Ordinal))
                {
                    resultado = ResultadoDaConfianca.NadaMudou;
                    return;
                }
                // A refused write leaves the new SegurancaDosPares in place while the pinning on
                // disk stays unchanged.
                resultado = guarda.Gravar(minha, cofre.Fixacao)
                    ? ResultadoDaConfianca.Fixou
                    : ResultadoDaConfianca.DiscoRecusou;
            }))
        {
            // Outro lugar segura a trava da fixação desta conta agora: nada foi decidido.
            return ResultadoDaConfianca.TravaOcupada;
        }

        return resultado;
    }

    private ResultadoDaConfianca Narrar(ResultadoDaConfianca resultado)
    {
        // Only these four results are logged. SemSessao, SemIdentidade, ListaVazia and NadaMudou
        // stay silent.
        string? frase = resultado switch
        {
            ResultadoDaConfianca.Fixou => $"Confiança E2EE atualizada — {SegurancaDosPares.Count} aparelho(s) da conta.",
            ResultadoDaConfianca.ListagemFalhou => "Não foi possível ler os aparelhos da conta; a confiança E2EE fica como estava.",
            ResultadoDaConfianca.TravaOcupada => "A janela está atualizando a confiança E2EE; o Agent não mexeu em nada.",
            ResultadoDaConfianca.DiscoRecusou => "O disco recusou gravar a confiança E2EE.",
            _ => null,
        };
        if (frase != null) _registrar?.Invoke(frase);
        return resultado;
    }
}
