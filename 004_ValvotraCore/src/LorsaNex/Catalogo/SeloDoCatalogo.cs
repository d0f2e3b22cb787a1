using LorsaNex.E2EE;

namespace LorsaNex.Catalogo;

/// <summary>
/// O selo de ponta a ponta da resposta do catálogo: só quem tem relação
/// estabelecida com o outro aparelho sela para ele e abre o que ele mandou.
/// </summary>
internal interface ISeloDoCatalogo
{
    bool Confiavel(string id);

    (byte[] Nonce, byte[] Cifrado) Selar(byte[] claro, byte[] aad, string paraId);

    byte[] Abrir(byte[] nonce, byte[] cifrado, byte[] aad, string deId);
}

/// <summary>O selo do catálogo com as chaves pareadas do <see cref="Cofre"/>.</summary>
internal sealed class SeloPeloCofre(Cofre cofre) : ISeloDoCatalogo
{
    public bool Confiavel(string id)
    {
        try
        {
            cofre.ChavesPara(Canonico(id));
            return true;
        }
        catch (ErroDoCofre)
        {
            return false;
        }
    }

    public (byte[] Nonce, byte[] Cifrado) Selar(byte[] claro, byte[] aad, string paraId)
        => cofre.Selar(claro, aad, Canonico(paraId));

    public byte[] Abrir(byte[] nonce, byte[] cifrado, byte[] aad, string deId)
        => cofre.Abrir(nonce, cifrado, aad, Canonico(deId));

    private static string Canonico(string id) => id.ToLowerInvariant();
}
