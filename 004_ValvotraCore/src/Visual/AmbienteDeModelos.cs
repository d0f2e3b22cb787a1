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

    public static AmbienteDeModelos Producao => ParaPlataforma("windows", Base);
}
