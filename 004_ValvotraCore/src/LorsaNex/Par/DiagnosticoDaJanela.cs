namespace LorsaNex.Par;

/// <summary>
/// Uma linha de diagnostico de download, com o id do par encurtado e a origem e o evento limpos.
/// </summary>
internal static class DiagnosticoDaJanela
{
    /// <summary>
    /// A null or non-Guid id prints as 00000000, and free text prints as invalido.
    /// </summary>
    internal static string Download(string? valvotraId, string origem, string evento) =>
        $"DIAG DOWNLOAD par={IdCurto.De(valvotraId)} origem={Codigo.Limpo(origem)} evento={Codigo.Limpo(evento)}";
}
