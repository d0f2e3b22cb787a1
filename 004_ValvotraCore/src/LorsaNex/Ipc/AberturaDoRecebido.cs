using LorsaNex.Par;

namespace LorsaNex.Ipc;

/// <summary>
/// Decide se um caminho aponta para um recebido que pode ser aberto.
///
/// Só o que mora dentro da pasta de recebidos ou da pasta de temporários, e precisa existir como arquivo _agora_.
/// </summary>
internal static class AberturaDoRecebido
{
    /// <summary>Contra a pasta de recebidos deste aparelho.</summary>
    internal static bool PodeAbrir(string? caminho)
    {
        return PodeAbrir(caminho, PastaDeRecebidos.Raiz);
    }

    /// <summary>
    /// Contra a raiz dada — é o mesmo teste usado para _ver_ o arquivo, e a abertura não pode se basear em outra
    /// coisa.
    /// </summary>
    internal static bool PodeAbrir(string? caminho, string raiz)
    {
        if (string.IsNullOrWhiteSpace(caminho))
        {
            return false;
        }

        bool DentroDeDestino = NomeSeguroDeArquivo.DentroDaPasta(PastaDeRecebidos.CaminhoEm(raiz), caminho)
                        || NomeSeguroDeArquivo.DentroDaPasta(PastaDeRecebidos.TemporariosEm(raiz), caminho);

        return DentroDeDestino && File.Exists(caminho);
    }
}
