namespace LorsaNex.Ipc;

/// <summary>
/// A chave que identifica um item do resultado: o grupo, o título e o caminho, e, quando há, a identidade e a
/// assinatura do arquivo.
/// </summary>
internal readonly record struct ChaveDoItem(string? ValvotraId, string? Titulo, string? Caminho, string? Identidade = null, string? Assinatura = null)
{
    internal string Texto => ValvotraId + "\0" + Titulo + "\0" + Caminho;

    /// <summary>
    /// A chave de um resultado que chegou ao vivo: o grupo vem de quem chama, o título, o caminho e a assinatura vêm
    /// do resultado, e a identidade só entra quando o resultado a tem.
    /// </summary>
    internal static ChaveDoItem DoResultadoAoVivo(string? valvotraIdDoGrupo, LorsaNex.Relay.ResultadoRemoto aoVivo)
    {
        return new ChaveDoItem(valvotraIdDoGrupo, aoVivo.Titulo, aoVivo.Caminho, aoVivo.TemIdentidade ? aoVivo.Chave : null, aoVivo.Assinatura);
    }

    /// <summary>
    /// O mesmo arquivo, vindo do catálogo. Uma foto pode existir em mais de um aparelho ao mesmo tempo, e o
    /// ValvotraId é o que junta essas cópias.
    /// </summary>
    internal static ChaveDoItem DoCatalogo(LorsaNex.Catalogo.AcertoDoCatalogo doCatalogo)
    {
        return new ChaveDoItem(doCatalogo.ValvotraId, doCatalogo.Titulo, doCatalogo.CaminhoRelativo);
    }
}
