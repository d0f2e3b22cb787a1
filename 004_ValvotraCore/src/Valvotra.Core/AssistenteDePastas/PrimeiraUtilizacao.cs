/*
 * Holds a snapshot of first-use conditions and keeps a draft list of paths in a text file inside
 * the data folder. RascunhoNoDisco reads the file's lines trimmed, skipping blank ones. It writes
 * through a temporary sibling file and deletes the file when the draft is empty. Each caught I/O
 * failure of the listed kinds becomes an empty list or false rather than an exception.
 */
using Valvotra.Core.Tutorial;

namespace Valvotra.Core.AssistenteDePastas;

/// <summary>
/// As a readonly record struct, two snapshots with equal flags and states compare equal.
/// </summary>
internal readonly record struct SituacaoDaPrimeiraUtilizacao(
    bool JanelaPronta,
    bool ContaAberta,
    bool AlgoNaFrente,
    bool ConviteAdiado,
    bool ConviteResolvido,
    bool EsperaDoConviteEsgotada,
    EstadoDaMarca Assistente,
    bool AssistenteJaTentado,
    EstadoDaMarca Tutorial,
    bool TutorialJaTentado);

internal sealed class RascunhoNoDisco
{
    internal const string NomeDoArquivo = "assistente-de-pastas-rascunho.txt";

    private readonly string _pasta;

    internal RascunhoNoDisco(string pastaDeDados)
    {
        _pasta = pastaDeDados;
    }

    internal string Caminho => Path.Combine(_pasta, NomeDoArquivo);

    internal IReadOnlyList<string> Ler()
    {
        try
        {
            // A missing file and an unreadable one both read as an empty draft.
            if (!File.Exists(Caminho))
            {
                return [];
            }

            var caminhos = new List<string>();
            caminhos.AddRange(File.ReadAllLines(Caminho).Select(l => l.Trim()).Where(l => l.Length > 0));
            return [.. caminhos];
        }
        catch (Exception excecao) when (excecao is IOException or UnauthorizedAccessException
            or NotSupportedException or System.Security.SecurityException)
        {
            return [];
        }
    }

    internal bool Gravar(IReadOnlyList<string> rascunho)
    {
        if (rascunho.Count == 0)
        {
            return Apagar();
        }

        // Writing to a sibling and then moving it over the target leaves the named file holding
        // either the old list or the complete new one, never a half-written one.
        var passagem = Caminho + ".gravando";
        try
        {
            Directory.CreateDirectory(_pasta);
            File.WriteAllLines(passagem, rascunho);
            File.Move(passagem, Caminho, overwrite: true);
            return true;
        }
        catch (Exception excecao) when (excecao is IOException or UnauthorizedAccessException
            or NotSupportedException or System.Security.SecurityException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns true when the file is absent afterwards, including when it never existed.
    /// </summary>
    internal bool Apagar()
    {
        try
        {
            if (File.Exists(Caminho))
            {
                File.Delete(Caminho);
            }

            return true;
        }
        catch (Exception excecao) when (excecao is IOException or UnauthorizedAccessException
            or NotSupportedException or System.Security.SecurityException)
        {
            return false;
        }
    }
}
