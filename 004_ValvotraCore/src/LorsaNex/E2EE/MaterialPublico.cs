using System.Security.Cryptography;

namespace LorsaNex.E2EE;

/// <summary>
/// O que um aparelho publica de si: o id, a chave pública de acordo (x963, 65 bytes) e a época.
/// </summary>
public sealed class MaterialPublico(string id, byte[] chave, uint epoca)
{
    public string Id { get; } = id;
    public byte[] Chave { get; } = chave;
    public uint Epoca { get; } = epoca;

    /// <summary>A chave tem o formato x963 de 65 bytes (0x04 || X || Y).</summary>
    public bool PareceValida => Chave is { Length: 65 } && Chave[0] == 0x04;

    public bool MesmaChaveQue(MaterialPublico outro)
        => Chave.Length == outro.Chave.Length && CryptographicOperations.FixedTimeEquals(Chave, outro.Chave);
}
