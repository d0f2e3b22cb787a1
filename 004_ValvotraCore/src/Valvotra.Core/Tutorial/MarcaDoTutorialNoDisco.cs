/*
 * Keeps a one-word marker file in the data folder that records whether the welcome tutorial is
 * still owed. Ler and Gravar convert between file text and states through RegraDoTutorial.
 * DecidirNaPartida reads the marker and, only when it is absent, scans the folder for traces of
 * earlier use, decides the state, writes it, and returns the outcome for logging.
 */
using System.Linq;
using LorsaNex.Conta;
using Valvotra.Autorizacao;
using Valvotra.Core.Visual;

namespace Valvotra.Core.Tutorial;

internal sealed class MarcaDoTutorialNoDisco
{
    internal const string NomeDoArquivo = "tutorial.txt";

    private readonly string _pasta;

    private readonly string _nome;

    internal MarcaDoTutorialNoDisco(string pastaDeDados, string nomeDoArquivo = NomeDoArquivo)
    {
        _pasta = pastaDeDados;
        _nome = nomeDoArquivo;
    }

    internal static string PastaPadrao()
    {
        return System.IO.Path.GetDirectoryName(ArmazenamentoDPAPI.CaminhoPadrao())!;
    }

    internal string Caminho => System.IO.Path.Combine(_pasta, _nome);

    internal EstadoDaMarca Ler()
    {
        try
        {
            // A missing file gives null, which Interpretar maps to Ausente; any present text, even
            // empty, is interpreted.
            return RegraDoTutorial.Interpretar(System.IO.File.Exists(Caminho) ? System.IO.File.ReadAllText(Caminho) : null);
        }
        catch (System.Exception ex) when (
            ex is System.IO.IOException or
                System.UnauthorizedAccessException or
                System.NotSupportedException or
                System.Security.SecurityException)
        {
            // Um caminho ilegível se trata como já visto: a marca apodrecer a cada partida
            // empurraria a tela de boas-vindas pra cima de quem nunca conseguiu abri-la.
            return EstadoDaMarca.Visto;
        }
    }

    internal bool Gravar(EstadoDaMarca estado)
    {
        // Provisório ao lado + Move com sobrescrita.
        var provisorio = Caminho + ".gravando";

        try
        {
            // Creating the folder first lets the first write succeed on a fresh install; I/O
            // failures return false instead of throwing.
            System.IO.Directory.CreateDirectory(_pasta);
            // Texto throws for Ausente, and the catch below does not cover that exception, so
            // callers must pass a decided state.
            System.IO.File.WriteAllText(provisorio, RegraDoTutorial.Texto(estado));
            System.IO.File.Move(provisorio, Caminho, overwrite: true);
            return true;
        }
        catch (System.Exception ex) when (
            ex is System.IO.IOException or
                System.UnauthorizedAccessException or
                System.NotSupportedException or
                System.Security.SecurityException)
        {
            return false;
        }
    }

    internal SinaisDeDadoAnterior ColetarSinais()
    {
        bool Arquivo(string nome) => System.IO.File.Exists(System.IO.Path.Combine(_pasta, nome));

        bool Algum(string padrao) =>
            System.IO.Directory
                .EnumerateFiles(_pasta, padrao, System.IO.SearchOption.TopDirectoryOnly)
                .Any();

        try
        {
            if (!System.IO.Directory.Exists(_pasta))
            {
                return SinaisDeDadoAnterior.Nenhum;
            }

            // Each flag checks a top-level name in this folder, mostly taken from other
            // components' default paths; the uncertain-read flag starts false.
            return new SinaisDeDadoAnterior(
                Arquivo(System.IO.Path.GetFileName(ArmazenamentoDPAPI.CaminhoPadrao())),
                Arquivo(System.IO.Path.GetFileName(IdentidadeDoAparelho.CaminhoPadrao())),
                Algum("e2ee-*.json"),
                System.IO.Directory.Exists(System.IO.Path.Combine(_pasta, "livros")) || Arquivo("livro-de-autorizacao.txt"),
                Algum("aparelhos-*.json"),
                Arquivo(System.IO.Path.GetFileName(PreferenciaVisual.CaminhoPadrao())) ||
                    Arquivo(System.IO.Path.GetFileName(ConfiguracaoDeAvaliacao.Caminho)),
                false);
        }
        catch (System.Exception ex) when (
            ex is System.IO.IOException or
                System.UnauthorizedAccessException or
                System.NotSupportedException or
                System.Security.SecurityException or
                System.ArgumentException)
        {
            // Any failure while scanning marks the read as uncertain, which HouveDado counts as
            // prior data, so the user is treated as Existente and the tutorial does not open by
            // itself.
            return SinaisDeDadoAnterior.Nenhum with { LeituraIncerta = true };
        }
    }

    internal PartidaDoTutorial DecidirNaPartida()
    {
        return DecidirNaPartida(new System.Lazy<SinaisDeDadoAnterior>(ColetarSinais));
    }

    // Preguiçoso: quem já tem a marca não pesquisa nada.
    internal PartidaDoTutorial DecidirNaPartida(System.Lazy<SinaisDeDadoAnterior> sinaisDaPartida)
    {
        var atual = Ler();
        if (atual != EstadoDaMarca.Ausente)
        {
            return new PartidaDoTutorial(atual, false, false, SinaisDeDadoAnterior.Nenhum);
        }

        var sinais = sinaisDaPartida.Value;
        var estado = RegraDoTutorial.DecidirNaPartida(atual, sinais) ?? EstadoDaMarca.Visto;
        // The state here is Pendente or Existente and is written at once; a failed write is still
        // returned, and ParaDiario flags it.
        return new PartidaDoTutorial(estado, true, Gravar(estado), sinais);
    }
}
