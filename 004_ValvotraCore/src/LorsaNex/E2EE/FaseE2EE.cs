namespace LorsaNex.E2EE;

/// <summary>As três fases da cifra, nos nomes com que circulam.</summary>
public static class FaseE2EE
{
    public const string Abre = "abre";
    public const string Fecha = "fecha";
    public const string Sessao = "sessao";

    /// <summary>
    /// Exact, case-sensitive match; null or any other spelling is unknown.
    /// </summary>
    public static bool Conhecida(string f) => f == Abre || f == Fecha || f == Sessao;
}
