using System.Net.Http;

namespace LorsaNex.Conta;

/// <summary>
/// O comprador do ambiente de teste comercial, entrando com a senha que ele mesmo cria.
/// </summary>
internal sealed class ContaComercialDeTeste
{
    private readonly AutenticacaoSupabase _auth;
    private readonly System.Threading.SemaphoreSlim _trava = new(1, 1);
    private SessaoValvotra? _sessao;

    internal ContaComercialDeTeste(
        AmbienteComercialDeTeste ambiente, HttpClient? http = null)
    {
        Ambiente = ambiente;
        _auth = new AutenticacaoSupabase(
            ambiente.Url, ambiente.ChavePublicavel, http);
        Assinatura = new AssinaturaSupabase(
            ambiente.Url, ambiente.ChavePublicavel, http);
    }

    internal AmbienteComercialDeTeste Ambiente { get; }
    internal AssinaturaSupabase Assinatura { get; }

    internal string? Email { get; private set; }
    internal bool Conectada => _sessao is not null;

    /// <summary>
    /// Entra no projeto do ambiente de teste e guarda a sessão.
    /// </summary>
    internal async Task EntrarAsync(
        string email, string senha, CancellationToken token = default)
    {
        // Signing in runs outside the lock, so a slow request does not hold up AcessoAsync. Only
        // the swap of session and e-mail is serialized.
        var sessao = await _auth.Entrar(email, senha, token);
        await _trava.WaitAsync(token);
        try
        {
            _sessao = sessao;
            Email = email;
        }
        finally { _trava.Release(); }
    }

    internal void Sair()
    {
        _sessao = null;
        Email = null;
    }

    /// <summary>
    /// Token de acesso da sessão, renovado quando precisa.
    ///
    /// Devolve null sem sessão ou quando a renovação é recusada de vez (e então esquece a
    /// sessão). Numa falha passageira da renovação devolve o token atual enquanto ele não
    /// expirou.
    /// </summary>
    internal async Task<string?> AcessoAsync(CancellationToken token = default)
    {
        // The lock stays held across the renewal. A caller that was waiting then reads the renewed
        // session instead of renewing with the same refresh token again.
        await _trava.WaitAsync(token);
        try
        {
            var atual = _sessao;
            if (atual is null) return null;
            if (!atual.PrecisaRenovar) return atual.AccessToken;
            try
            {
                _sessao = await _auth.Renovar(atual.RefreshToken, token);
                return _sessao.AccessToken;
            }
            catch (ErroDeAutenticacao ex) when (ex.RecusaDefinitivaDaRenovacao)
            {
                _sessao = null;
                Email = null;
                return null;
            }
            catch (ErroDeAutenticacao) { return atual.Expirado ? null : atual.AccessToken; }
        }
        finally { _trava.Release(); }
    }
}
