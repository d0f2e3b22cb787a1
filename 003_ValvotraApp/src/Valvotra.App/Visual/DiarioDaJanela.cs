using LorsaNex.Diagnostico;

namespace Valvotra.App.Visual;

/// <summary>
/// O diário da janela, num arquivo nos dados locais
/// (ver <see cref="DiarioEmArquivo"/>).
/// </summary>
internal static class DiarioDaJanela
{
    /// Criado uma vez por processo, com limite de 1 MB.
    private static readonly Lazy<DiarioEmArquivo> Arquivo = new(() =>
        new DiarioEmArquivo(DiarioEmArquivo.CaminhoEmDadosLocais("janela.log"), 1048576L));

    /// <summary>
    /// The first call creates the writer. Lazy's default mode gives concurrent first calls one
    /// shared instance.
    /// </summary>
    internal static void Escrever(string mensagem)
    {
        Arquivo.Value.Escrever(mensagem);
    }
}
