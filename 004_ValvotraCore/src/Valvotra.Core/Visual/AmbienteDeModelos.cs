namespace Valvotra.Core.Visual;

/// <summary>
/// Onde o manifesto e os artefatos moram. Hoje só existe produção no Windows.
/// </summary>
public sealed record AmbienteDeModelos(Uri UrlDoManifesto, string Nome)
{
    /// <summary>Raiz pública. O caminho por plataforma é montado em
    /// <see cref="ParaPlataforma"/>; hoje só o de Windows existe.</summary>
    public const string Base = "https://modelos.exemplo.example/visual";

    /// <summary>Montagem explícita do caminho da plataforma, para que cada plataforma
    /// tenha o seu próprio manifesto.</summary>
    public static AmbienteDeModelos ParaPlataforma(
        string p, string raiz = "https://modelos.exemplo.example/visual")
        => new(new Uri(raiz + "/" + p + "/manifesto.json"), "modelos.exemplo.example/" + p);

    /// <summary>
    /// Production uses the "windows" path, giving raiz + "/windows/manifesto.json". When
    /// VALVOTRA_SERVIDOR is set, Endereco keeps the path and query but replaces the scheme and
    /// host. A path inside Servidor is replaced too, because the path is absolute.
    /// </summary>
    public static AmbienteDeModelos Producao => ParaPlataforma("windows", Base) with { Servidor = ServidorLocal() };

    /// <summary>
    /// O servidor local que faz as vezes do host dos modelos (<c>VALVOTRA_SERVIDOR</c>, por exemplo
    /// <c>http://127.0.0.1:54321</c>); sem a variável, <c>null</c> e valem as URLs daqui. O manifesto
    /// e os artefatos continuam nomeados pelas URLs https assinadas: só o pedido vai ao servidor.
    /// </summary>
    public Uri? Servidor { get; init; }

    /// <summary>
    /// An empty or non-absolute value gives null, which leaves requests on the original URLs.
    /// </summary>
    private static Uri? ServidorLocal()
        => Environment.GetEnvironmentVariable("VALVOTRA_SERVIDOR") is { Length: > 0 } s
           && Uri.TryCreate(s, UriKind.Absolute, out var u) ? u : null;

    /// <summary>Para onde vai o pedido de <paramref name="url"/>: ao servidor local quando ele
    /// está definido e a URL é do host dos modelos; senão, à própria URL.</summary>
    public Uri Endereco(Uri url)
        => Servidor is not null && string.Equals(url.Host, new Uri(Base).Host, StringComparison.OrdinalIgnoreCase)
            ? new Uri(Servidor, url.PathAndQuery) : url;
}
