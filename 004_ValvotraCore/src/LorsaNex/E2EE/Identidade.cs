namespace LorsaNex.E2EE;

/// <summary>
/// Este aparelho no E2EE: o id, a época e a chave privada de acordo. A chave é de quem abriu a
/// identidade, e é ele quem a descarta.
/// </summary>
public sealed class Identidade(string id, uint epoca, IChavePrivadaDoAparelho chave)
{
    public string Id { get; } = id;
    public uint Epoca { get; } = epoca;
    public IChavePrivadaDoAparelho Chave { get; } = chave;

    /// <summary>O que este aparelho publica de si.</summary>
    public MaterialPublico Material => new(Id, Chave.Publica, Epoca);
}
