using LorsaNex.E2EE;
using Valvotra.Autorizacao;

namespace LorsaNex.Par;

/// <summary>
/// O selo do par que só confia em quem o livro da conta endossa: além da fixação no cofre, o
/// aparelho tem de estar no livro com a mesma época e a mesma chave de acordo
/// (<see cref="PortaoDaBusca.ExigirEndosso"/>). Selar e abrir são os do selo de dentro.
/// </summary>
internal sealed class SeloDoParEndossado(
    ISeloDoPar selo,
    Cofre cofre,
    Func<IReadOnlyDictionary<string, FixacaoDaConta>> livro,
    Action<string>? registrar = null) : ISeloDoPar
{
    public bool Confiavel(string valvotraId)
    {
        var id = IdDoFio.Canonico(valvotraId);
        if (!selo.Confiavel(id) || cofre.Fixacao.Fixado(id) is not { } fixado) return false;
        try
        {
            PortaoDaBusca.ExigirEndosso(id, fixado.Epoca, Convert.ToBase64String(fixado.Chave), livro());
            return true;
        }
        catch (ErroDoPortaoDaBusca erro)
        {
            registrar?.Invoke("Par — sem endosso do livro: " + erro.Message);
            return false;
        }
    }

    public (byte[] Nonce, byte[] Cifrado) SelarNegociacao(byte[] claro, byte[] aad, string paraId) =>
        selo.SelarNegociacao(claro, aad, paraId);

    public byte[] AbrirNegociacao(byte[] nonce, byte[] cifrado, byte[] aad, string deId) =>
        selo.AbrirNegociacao(nonce, cifrado, aad, deId);

    public void AbrirSessao(string id, Efemero efemero, byte[] publicaEfemeraDele, string sid) =>
        selo.AbrirSessao(id, efemero, publicaEfemeraDele, sid);

    public bool TemSessao(string id, string sid) => selo.TemSessao(id, sid);

    public (byte[] Nonce, byte[] Cifrado) SelarControle(byte[] claro, byte[] aad, string paraId, string sid) =>
        selo.SelarControle(claro, aad, paraId, sid);

    public byte[] AbrirControle(byte[] nonce, byte[] cifrado, byte[] aad, string deId, string sid) =>
        selo.AbrirControle(nonce, cifrado, aad, deId, sid);

    public (byte[] Nonce, byte[] Cifrado) SelarArquivo(byte[] claro, byte[] aad, string paraId, string sid) =>
        selo.SelarArquivo(claro, aad, paraId, sid);

    public byte[] AbrirArquivo(byte[] nonce, byte[] cifrado, byte[] aad, string deId, string sid) =>
        selo.AbrirArquivo(nonce, cifrado, aad, deId, sid);

    public void EncerrarSessao(string id, string sid) => selo.EncerrarSessao(id, sid);

    public void EncerrarTodasAsSessoesDoPar(string id) => selo.EncerrarTodasAsSessoesDoPar(id);

    public void EncerrarTodasAsSessoes() => selo.EncerrarTodasAsSessoes();
}
