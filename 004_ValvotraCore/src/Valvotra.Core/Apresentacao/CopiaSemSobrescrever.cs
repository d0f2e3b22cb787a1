using System.Globalization;

namespace Valvotra.Core.Apresentacao;

/// <summary>
/// A cópia de um arquivo para uma pasta, que nunca escreve por cima: o nome que já existe ganha
/// "(2)", "(3)" e assim por diante.
/// </summary>
internal static class CopiaSemSobrescrever
{
    /// <param name="origem">O arquivo a copiar.</param>
    /// <param name="pasta">A pasta de destino (existindo ou não).</param>
    /// <returns>O caminho em que o arquivo caiu.</returns>
    /// <remarks>
    /// O nome livre sai de um CreateNew de verdade, não de um Exists antes: duas cópias
    /// simultâneas não escolhem o mesmo nome. Erro que não é de nome já usado (disco cheio,
    /// aparelho removido) sobe como veio, e o arquivo pela metade que esse erro pode deixar
    /// é apagado antes.
    /// </remarks>
    internal static string Salvar(string origem, string pasta) {
        Directory.CreateDirectory(pasta);
        string nome = Path.GetFileName(origem);
        string n = Path.GetFileNameWithoutExtension(nome), x = Path.GetExtension(nome);
        // The source is opened once, before any destination exists, and only read after a name is
        // won, so skipping to the next name loses no bytes.
        using var entrada = new FileStream(origem, FileMode.Open, FileAccess.Read, FileShare.Read);
        for (int i = 1; i <= 9999; i++) {
            // Name 1 is the original; then "a (2).txt", "a (3).txt"; the invariant culture keeps
            // the digits plain.
            string destino = Path.Combine(pasta, i == 1
                ? nome
                : string.Create(CultureInfo.InvariantCulture, $"{n} ({i}){x}"));
            FileStream saida;
            try {
                // Only a clash with an existing file or folder moves on; any other IOException
                // leaves the method here.
                saida = new FileStream(destino, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            } catch (IOException) when (File.Exists(destino) || Directory.Exists(destino)) {
                // Um arquivo ou uma pasta com esse nome leva para o nome seguinte.
                continue;
            }
            try {
                using (saida) {
                    entrada.CopyTo(saida);
                    // Grava até o disco dentro do try, para que uma falha aqui também apague o arquivo.
                    saida.Flush(flushToDisk: true);
                }

                return destino;
            } catch {
                // A failed delete is swallowed so that throw rethrows the copy error itself, not
                // the cleanup one.
                try { File.Delete(destino); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                throw;
            }
        }
        // Reached only after all 9999 names are taken.
        throw new IOException("não há nome livre na pasta");
    }
}
