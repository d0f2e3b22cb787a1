namespace LorsaNex.Par;

/// <summary>
/// Uma linha curta de diagnostico do caminho de descoberta: `DIAG BUSCA ...`, com o destino encurtado,
/// o evento limpo e, quando houver, a quantidade.
/// </summary>
internal static class DiagnosticoDaBusca
{
    internal static string Linha(int geracao, Guid? destino, string evento, int? quantidade = null)
    {
        // A null destination prints as 00000000, like Guid.Empty, and the quantity field is left
        // out when it is null.
        var extra = quantidade is null ? string.Empty : FormattableString.Invariant($" quantidade={quantidade.Value}");
        return FormattableString.Invariant(
            $"DIAG BUSCA geracao={geracao} destino={IdCurto.De(destino ?? Guid.Empty)} evento={Codigo.Limpo(evento)}{extra}");
    }
}
