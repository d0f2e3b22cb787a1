using System.Globalization;
using LorsaNex.Conta;
using Valvotra.Core.Apresentacao;
using Valvotra.Core.Atualizacao;

namespace LorsaNex.Par;

/// <summary>
/// Escolhe de onde o ICE do P2P vem.
///
/// A ordem é a que está em ObterAsync: o VALVOTRA_ICE, quando está definido, e aí ele basta sozinho
/// porque é pra laboratório; o serviço do Valvotra, cuja resposta é guardada quando é utilizável; e o
/// cache quando o serviço não respondeu.
///
/// O cache de propósito só é olhado nessa última vez. Antes disso ele estaria escondendo o serviço.
/// </summary>
internal sealed class ResolvedorDeIce : IIceConfigProvider, IDisposable
{
    private readonly IIceConfigProvider? _override;
    private readonly IIceConfigProvider? _servico;
    private readonly CacheDeIce? _cache;
    private readonly Func<DateTimeOffset> _agora;
    private readonly Action<string>? _registrar;

    internal ControleDoUsoRemoto? UsoRemoto { get; init; }

    /// <summary>De onde veio o ICE entregue na última vez.</summary>
    internal FonteDeIce UltimaFonte
    {
        get
        {
            using var _ = _trava.EnterScope();
            return _ultimaFonte;
        }
    }

    private readonly System.Threading.Lock _trava = new();
    private FonteDeIce _ultimaFonte = FonteDeIce.Nenhuma;

    internal ResolvedorDeIce(
        IIceConfigProvider? overrideDev,
        IIceConfigProvider? servico,
        CacheDeIce? cache,
        Action<string>? registrar = null,
        Func<DateTimeOffset>? agora = null)
    {
        _override = overrideDev;
        _servico = servico;
        _cache = cache;
        _registrar = registrar;
        _agora = agora ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// O que o agente roda: o provedor do serviço do Valvotra, que conhece a conta, e o cache dela.
    ///
    /// O AssinarPedido é o do aparelho: os pedidos ao serviço saem assinados com a chave do livro.
    /// </summary>
    internal static ResolvedorDeIce DoAgente(string quem, string userId,
        Func<System.Threading.CancellationToken, Task<string>> accessToken,
        Action<string>? registrar = null)
    {
        var servico = new ProvedorDeIceDoValvotra(EnderecoDoValvotra.ConfiguracaoDeIce, quem, accessToken, null)
        {
            AssinarPedido = PedidoDoAparelho.AssinarComAChaveDoLivro,
        };

        CacheDeIce? cache = string.IsNullOrEmpty(userId) ? null : new CacheDeIce(CacheDeIce.CaminhoPadrao(userId));

        return new ResolvedorDeIce(null, servico, cache, registrar);
    }

    public async Task<ConfiguracaoIce> ObterAsync(CancellationToken cancelar)
    {
        // Bloqueado pela política de versões, não pergunta a fonte nenhuma.
        var bloqueio = PortaoDaAtualizacao.MotivoDoBloqueio;
        if (bloqueio is not null)
        {
            Anotar(FonteDeIce.Nenhuma);
            throw new ErroDeIce("uso remoto bloqueado pela política de versões: " + bloqueio);
        }

        var plano = UsoRemoto ?? PortaoDoPlano.Controle;
        var decisao = plano?.Atual;
        if (decisao is not null && !decisao.Conectar)
        {
            // Antes de pedir o ICE ao serviço. Cache também não, que seria o ICE de
            // uma conta que não pode estar conectada agora.
            Anotar(FonteDeIce.Nenhuma);
            throw new ErroDeIce("uso remoto negado pelo plano: " + decisao.Motivo);
        }

        if (plano is not null && plano.RecusaPendente)
        {
            // Uma recusa do plano ainda espera a pergunta ao servidor.
            Anotar(FonteDeIce.Nenhuma);
            throw new ErroDeIce("recusa do plano esperando a pergunta ao servidor");
        }

        var agora = _agora();

        // 1) O override do laboratório. Definido, ele manda; se não entregar uma configuração
        //    utilizável, a tentativa falha toda. Cair no serviço aqui mascararia um VALVOTRA_ICE
        //    quebrado, que é justamente o que ele existe para testar à mão.
        if (_override is not null)
        {
            var doOverride = await TentarAsync(_override, "VALVOTRA_ICE", cancelar).ConfigureAwait(false);
            if (Utilizavel(doOverride, agora))
                return Entregar(FonteDeIce.OverrideDev, doOverride!, agora);

            Anotar(FonteDeIce.Nenhuma);
            throw new ErroDeIce("VALVOTRA_ICE está definido mas não devolveu configuração utilizável");
        }

        // 2) O serviço do Valvotra.
        if (_servico is not null)
        {
            ConfiguracaoIce? doServico;
            try
            {
                doServico = await TentarAsync(_servico, "o serviço de ICE", cancelar).ConfigureAwait(false);
            }
            catch (ErroDeIce e) when (e.RecusaDoPlano)
            {
                // Recusa do plano: descarta as credenciais guardadas e não olha o cache.
                DescartarCredenciais();
                plano?.IceRecusou();
                Anotar(FonteDeIce.Nenhuma);
                _registrar?.Invoke("ICE — recusada pelo plano (HTTP 403); nada do cache, pergunta antes de tentar de novo.");
                throw;
            }

            if (Utilizavel(doServico, agora))
            {
                _cache?.Guardar(doServico!);
                return Entregar(FonteDeIce.ServicoDoValvotra, doServico!, agora);
            }

            if (doServico is not null)
                _registrar?.Invoke("ICE — o serviço respondeu sem servidor utilizável; o cache foi preservado.");
        }

        // 3) O cache, quando o serviço não deu.
        var noCache = _cache?.Ler(agora);
        if (noCache is not null)
            return Entregar(FonteDeIce.Cache, noCache, agora);

        Anotar(FonteDeIce.Nenhuma);
        _registrar?.Invoke("ICE — nenhuma fonte disponível; o P2P fica indisponível por enquanto.");
        throw new ErroDeIce("nenhuma fonte de configuração de ICE respondeu");
    }

    /// <summary>
    /// Uma tentativa que pode falhar sem derrubar a sessão. O que cai aqui é o que vale
    /// tentar na fonte de baixo: sem rede, sem conta, servidor quebrado.
    ///
    /// O que não cai é o cancelamento pedido e a recusa do plano.
    /// </summary>
    private async Task<ConfiguracaoIce?> TentarAsync(IIceConfigProvider fonte, string nome, CancellationToken cancelar)
    {
        try
        {
            return await fonte.ObterAsync(cancelar).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (cancelar.IsCancellationRequested)
        {
            throw;
        }
        catch (ErroDeIce e) when (!e.RecusaDoPlano)
        {
            _registrar?.Invoke("ICE — " + nome + " não deu: " + e.Message);
            return null;
        }
        catch (Exception e) when (e is not ErroDeIce { RecusaDoPlano: true })
        {
            _registrar?.Invoke(string.Create(CultureInfo.InvariantCulture, $"ICE — {nome} falhou ({e.GetType().Name})."));
            return null;
        }
    }

    private static bool Utilizavel(ConfiguracaoIce? configuracao, DateTimeOffset agora) =>
        configuracao?.Servidores is not null && configuracao.Validos(agora).Count > 0;

    /// <summary>
    /// Entrega só os servidores que ainda valem, e registra de onde vieram e por quanto tempo.
    /// </summary>
    private ConfiguracaoIce Entregar(FonteDeIce fonte, ConfiguracaoIce bruta, DateTimeOffset agora)
    {
        var validos = bruta.Validos(agora);
        Anotar(fonte);
        _registrar?.Invoke(string.Create(CultureInfo.InvariantCulture, $"ICE — fonte: {Nome(fonte)}; {validos.Count} servidor(es); {Restante(validos, agora)}."));

        return new ConfiguracaoIce(bruta.ExpiraEm, validos);
    }

    private void Anotar(FonteDeIce fonte)
    {
        using var _ = _trava.EnterScope();
        _ultimaFonte = fonte;
    }

    private static string Nome(FonteDeIce fonte) => fonte switch
    {
        FonteDeIce.OverrideDev => "VALVOTRA_ICE (laboratório)",
        FonteDeIce.ServicoDoValvotra => "serviço do Valvotra",
        FonteDeIce.Cache => "cache local",
        _ => "nenhuma",
    };

    private static string Restante(IReadOnlyList<ServidorIce> servidores, DateTimeOffset agora)
    {
        var ms = agora.ToUnixTimeMilliseconds();
        var datados = servidores.Where(s => s.ExpiraEm > 0).Select(s => s.ExpiraEm).ToArray();
        if (datados.Length == 0) return "sem credencial temporária";

        // O menor datado manda.
        var segundos = (datados.Min() - ms) / 1000;
        return string.Create(CultureInfo.InvariantCulture, $"credencial válida por ~{segundos} s");
    }

    /// <summary>
    /// Descarta as credenciais que o serviço entregou e o que está no cache.
    /// </summary>
    internal void DescartarCredenciais()
    {
        (_servico as ProvedorDeIceDoValvotra)?.Descartar();
        _cache?.Esquecer();
    }

    public void Dispose()
    {
        (_override as IDisposable)?.Dispose();
        (_servico as IDisposable)?.Dispose();
    }

    /// <summary>
    /// De onde veio o ICE entregue.
    /// </summary>
    internal enum FonteDeIce
    {
        OverrideDev,
        ServicoDoValvotra,
        Cache,
        Nenhuma,
    }
}
