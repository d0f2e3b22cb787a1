/*
 * Probes a folder path and sorts the outcome into EstadoDaPasta values, then derives from a state
 * whether to warn, ask for permission or offer a re-pick, and which text to show. Estado tries to
 * open the folder listing; on a caught error, De classifies the exception using VolumePresente and
 * the Windows code taken from the HResult. VaziaComProva and PastaVazia allow an empty-folder
 * notice only when emptiness is proven. LinhaDoDiario tallies states into one log line.
 */
namespace Valvotra.Core.AssistenteDePastas;

internal static class SondaDaPasta
{
    /// <summary>
    /// Compared with CodigoDoWindows of an IOException's HResult; a match means Indisponivel.
    /// </summary>
    internal static readonly IReadOnlySet<int> ErrosDeUnidadeAusente = new HashSet<int>
    {
        21,
        53,
        64,
        67,
        1231,
    };

    internal static EstadoDaPasta Estado(string caminho)
    {
        try
        {
            // Creating the enumerator and calling MoveNext once forces the folder to open; the
            // result is ignored, so an empty folder still counts as Ok.
            using var _ = Directory.EnumerateFileSystemEntries(caminho).GetEnumerator();
            _.MoveNext();
            return EstadoDaPasta.Ok;
        }
        catch (Exception excecao) when (excecao is IOException
            or UnauthorizedAccessException or ArgumentException
            or NotSupportedException or System.Security.SecurityException)
        {
            return De(excecao, VolumePresente(caminho));
        }
    }

    internal static bool VolumePresente(string caminho)
    {
        try
        {
            var raiz = Path.GetPathRoot(caminho);
            // A path with no root counts as present, and so does any caught error, which leaves De
            // answering NaoEncontrada rather than Indisponivel.
            return string.IsNullOrEmpty(raiz) || Directory.Exists(raiz);
        }
        catch (Exception excecao) when (excecao is IOException
            or UnauthorizedAccessException or ArgumentException
            or NotSupportedException or System.Security.SecurityException)
        {
            return true;
        }
    }

    /// <summary>
    /// Arms are tried in order: permission errors win even on a missing volume, then a listed
    /// Windows code, then an absent volume for any other error; everything else, ArgumentException
    /// included, is NaoEncontrada.
    /// </summary>
    internal static EstadoDaPasta De(Exception? erro, bool volumePresente = true) => erro switch
    {
        null => EstadoDaPasta.Ok,
        UnauthorizedAccessException or System.Security.SecurityException
            => EstadoDaPasta.SemPermissao,
        IOException io when ErrosDeUnidadeAusente.Contains(
            CodigoDoWindows(io.HResult)) => EstadoDaPasta.Indisponivel,
        _ when !volumePresente => EstadoDaPasta.Indisponivel,
        IOException => EstadoDaPasta.NaoEncontrada,
        _ => EstadoDaPasta.NaoEncontrada,
    };

    /// <summary>
    /// Takes the low 16 bits only when the top half is 0x8007: 0x80070035 gives 0x35, which is 53
    /// and in the list, while any other HResult is returned unchanged.
    /// </summary>
    internal static int CodigoDoWindows(int hresult)
        => (hresult & unchecked((int)0xFFFF0000)) == unchecked((int)0x80070000)
            ? hresult & 0xFFFF
            : hresult;

    internal static bool MostraAviso(EstadoDaPasta estado) => estado != EstadoDaPasta.Ok;

    internal static bool PedeAutorizacao(EstadoDaPasta estado) => estado == EstadoDaPasta.SemPermissao;

    internal static bool OfereceEscolherDeNovo(EstadoDaPasta estado)
        => estado is EstadoDaPasta.NaoEncontrada or EstadoDaPasta.SemPermissao;

    internal static string? TextoDoAviso(EstadoDaPasta estado) => estado switch
    {
        EstadoDaPasta.Ok => null,
        EstadoDaPasta.Indisponivel => "Esta pasta não está disponível agora. Nada foi removido: " +
            "ela volta a ser lida quando estiver disponível.",
        EstadoDaPasta.NaoEncontrada => "Esta pasta não foi encontrada. Ela pode ter sido " +
            "apagada ou movida. Se ela voltar ao mesmo lugar, é lida de novo sozinha.",
        _ => "Não foi possível abrir esta pasta. Escolha-a de novo.",
    };

    /// <summary>
    /// Tri-state: false as soon as Walk yields an item, true only when it yields none and all three
    /// counters are zero, null otherwise or on a caught error.
    /// </summary>
    internal static bool? VaziaComProva(string caminho, LorsaNex.Walking.PathPolicy? politica = null)
    {
        try
        {
            var diagnosticos = new LorsaNex.Walking.WalkDiagnostics();
            var algum = new LorsaNex.Walking.FileWalker(64, politica)
                .Walk(caminho, diagnosticos).Any();
            if (algum)
            {
                return false;
            }

            return diagnosticos.UnreadableFolders == 0
                && diagnosticos.UnreadableFiles == 0
                && diagnosticos.DepthLimitReached == 0
                    ? true
                    : null;
        }
        catch (Exception excecao) when (excecao is IOException
            or UnauthorizedAccessException or ArgumentException
            or NotSupportedException or System.Security.SecurityException)
        {
            return null;
        }
    }

    internal static string LinhaDoDiario(IEnumerable<EstadoDaPasta> estados)
    {
        // Materialized once, so the input is enumerated a single time for the four counts.
        var lista = estados.ToList();
        int Contar(EstadoDaPasta e) => lista.Count(x => x == e);
        return
            $"PASTAS: estado mudou · ok={Contar(EstadoDaPasta.Ok)} · sem permissão={Contar(EstadoDaPasta.SemPermissao)} · não encontrada={Contar(EstadoDaPasta.NaoEncontrada)} · indisponível={Contar(EstadoDaPasta.Indisponivel)}";
    }
}

internal static class PastaVazia
{
    /// <summary>
    /// A null vaziaNaLeitura, where emptiness was not proven, never shows the notice.
    /// </summary>
    internal static bool Mostra(
        EstadoDaPasta estado,
        bool? vaziaNaLeitura,
        long itensNoIndice,
        bool lendoAgora)
        => estado == EstadoDaPasta.Ok
            && !lendoAgora
            && vaziaNaLeitura == true
            && itensNoIndice == 0;
}
