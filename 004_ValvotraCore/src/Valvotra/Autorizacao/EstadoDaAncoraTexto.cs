namespace Valvotra.Autorizacao;

/// <summary>O estado da âncora no texto do livro, e quando ele libera.</summary>
public static class EstadoDaAncoraTexto
{
    /// <summary>Efetiva: a chave da raiz está fixada (confirmada, local ou de primeiro uso).</summary>
    public static bool Efetiva(EstadoDaAncora e) =>
        e is EstadoDaAncora.Confirmada or EstadoDaAncora.Local or EstadoDaAncora.PrimeiroUso;

    public static string Texto(EstadoDaAncora e) => e switch
    {
        EstadoDaAncora.Provisoria => "provisoria",
        EstadoDaAncora.Confirmada => "confirmada",
        EstadoDaAncora.Local => "local",
        EstadoDaAncora.PrimeiroUso => "primeiro-uso",
        _ => "ausente",
    };

    public static EstadoDaAncora De(string s) => s switch
    {
        "ausente" => EstadoDaAncora.Ausente,
        "provisoria" => EstadoDaAncora.Provisoria,
        "confirmada" => EstadoDaAncora.Confirmada,
        "local" => EstadoDaAncora.Local,
        "primeiro-uso" => EstadoDaAncora.PrimeiroUso,
        _ => throw new ErroContrato(CategoriaAut.SnapshotInvalido, "estado da ancora desconhecido: " + s),
    };
}
