/*
 * Declares the sealing contract for one peer: a trust check, negotiation messages sealed to a peer
 * id, and control and file payloads scoped by peer id plus sid. Each seal returns a nonce with the
 * ciphertext, and each open takes both back with the aad.
 */
using LorsaNex.E2EE;

namespace LorsaNex.Par;

internal interface ISeloDoPar
{
    bool Confiavel(string valvotraId);
    (byte[] Nonce, byte[] Cifrado) SelarNegociacao(byte[] claro, byte[] aad, string paraId);
    byte[] AbrirNegociacao(byte[] nonce, byte[] cifrado, byte[] aad, string deId);
    /// <summary>
    /// Takes a local Efemero and the peer's public ephemeral bytes; the session calls below take
    /// the same id and sid.
    /// </summary>
    void AbrirSessao(string id, Efemero efemero, byte[] publicaEfemeraDele, string sid);
    bool TemSessao(string id, string sid);
    (byte[] Nonce, byte[] Cifrado) SelarControle(byte[] claro, byte[] aad, string paraId, string sid);
    byte[] AbrirControle(byte[] nonce, byte[] cifrado, byte[] aad, string deId, string sid);
    (byte[] Nonce, byte[] Cifrado) SelarArquivo(byte[] claro, byte[] aad, string paraId, string sid);
    byte[] AbrirArquivo(byte[] nonce, byte[] cifrado, byte[] aad, string deId, string sid);
    void EncerrarSessao(string id, string sid);
    void EncerrarTodasAsSessoesDoPar(string id);
    void EncerrarTodasAsSessoes();
}
