namespace Valvotra.Core.Visual;

/// <summary>Critério de busca no motor visual.</summary>
public static class ConsultaVisual
{
    /// <summary>Texto como o modelo local compara (em minúsculas).</summary>
    public static string ParaOModelo(string consulta) => consulta.ToLowerInvariant();
}
