namespace Valvotra.Autorizacao;

/// <summary>
/// Rede recusada ou caída no caminho do Livro na nuvem.
/// </summary>
public sealed class ErroDeRedeDoLivro(string operacao, Exception? causa)
    : Exception($"Livro: {operacao}: {TipoDoErro.Nomear(causa)}", causa)
{
    /// <summary>
    /// With no cause, the message uses TipoDoErro.Nomear(null), and NomeDaCausa falls back to this
    /// class's name.
    /// </summary>
    public ErroDeRedeDoLivro(string operacao) : this(operacao, null) { }

    public string Operacao { get; } = operacao;

    /// <summary>O nome do tipo da causa, ou o desta exceção quando não há causa.</summary>
    public string NomeDaCausa => InnerException?.GetType().Name ?? nameof(ErroDeRedeDoLivro);
}

/// <summary>
/// A página veio, mas não pôde ser ingerida como Livro.
/// </summary>
public sealed class ErroDeIngestaoDoLivro(string motivo) : Exception("ingestao do Livro falhou: " + motivo);
