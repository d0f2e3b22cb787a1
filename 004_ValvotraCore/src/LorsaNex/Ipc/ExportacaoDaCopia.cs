using LorsaNex.Par;

namespace LorsaNex.Ipc;

/// <summary>
/// A passagem da cópia para outra pasta, sem a tela.
///
/// O programa só copia arquivo que mora na pasta de recebidos e já chegou por completo. Cancelar não vira aviso
/// nenhum, e o resto vira um aviso só, com o que deu errado.
/// </summary>
internal static class ExportacaoDaCopia
{
    internal static bool OrigemServe(string? origem)
    {
        return OrigemServe(origem, PastaDeRecebidos.Raiz);
    }

    internal static bool OrigemServe(string? origem, string raiz)
    {
        return AberturaDoRecebido.PodeAbrir(origem, raiz) && !EhParcial(origem, raiz);
    }

    private static bool EhParcial(string caminho, string raiz)
    {
        return NomeSeguroDeArquivo.DentroDaPasta(PastaDeRecebidos.Parciais(PastaDeRecebidos.CaminhoEm(raiz)), caminho)
            || NomeSeguroDeArquivo.DentroDaPasta(PastaDeRecebidos.Parciais(PastaDeRecebidos.TemporariosEm(raiz)), caminho)
            || string.Equals(Path.GetExtension(caminho), ".parcial", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A passagem inteira, da pergunta de onde guardar até a cópia acabar — recebe a escolha do destino e a cópia,
    /// para que os testes possam substituir o diálogo nativo.
    /// </summary>
    internal static DesfechoDaExportacao Exportar(string? origem, Func<string, string?> escolherDestino, Action<string, string>? copiar = null, string? raiz = null)
    {
        if (!OrigemServe(origem, raiz ?? PastaDeRecebidos.Raiz))
        {
            return DesfechoDaExportacao.OrigemInvalida;
        }

        string Nome = Path.GetFileName(origem!);

        string? destino;
        try
        {
            destino = escolherDestino(Nome);
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException)
        {
            return DesfechoDaExportacao.NaoDeuParaEscrever;
        }

        if (string.IsNullOrWhiteSpace(destino))
        {
            return DesfechoDaExportacao.Cancelada;
        }

        try
        {
            (copiar ?? Copiar).Invoke(origem!, destino);
            return DesfechoDaExportacao.Exportada;
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException)
        {
            return DesfechoDaExportacao.NaoDeuParaEscrever;
        }
    }

    private static void Copiar(string origem, string destino)
    {
        File.Copy(origem, destino, overwrite: true);
    }

    /// <summary>O texto que uma falha ganha: a pessoa escolheu guardar, e precisa ler o que aconteceu e o que fazer.</summary>
    internal static string? Explicar(DesfechoDaExportacao desfecho)
    {
        return desfecho switch
        {
            DesfechoDaExportacao.OrigemInvalida => "A cópia deste arquivo não está mais disponível neste computador.",
            DesfechoDaExportacao.NaoDeuParaEscrever => "Não deu para salvar no local escolhido. Tente outra pasta.",
            _ => null
        };
    }
}
