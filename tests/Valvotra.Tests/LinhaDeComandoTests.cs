using LorsaNex;
using LorsaNex.Index;

namespace Valvotra.Tests;

/// <summary>
/// As palavras do LorsaNex pela porta de entrada do programa, com os dados do
/// Valvotra (XDG_DATA_HOME) numa pasta só do teste.
/// </summary>
[Collection(nameof(Console))]
public sealed class LinhaDeComandoTests : IDisposable
{
    private readonly string _raiz = Directory.CreateTempSubdirectory("valvotra-cli-").FullName;
    private readonly string? _xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public LinhaDeComandoTests()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_raiz, "dados"));
        Directory.CreateDirectory(Path.Combine(_raiz, "dados"));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _xdg);
        Directory.Delete(_raiz, recursive: true);
    }

    private static (int Codigo, string Saida, string Erro) Rodar(params string[] args)
    {
        var saida = new StringWriter();
        var erro = new StringWriter();
        var (antesSaida, antesErro) = (Console.Out, Console.Error);
        Console.SetOut(saida);
        Console.SetError(erro);
        try
        {
            return (Program.Main(args), saida.ToString(), erro.ToString());
        }
        finally
        {
            Console.SetOut(antesSaida);
            Console.SetError(antesErro);
        }
    }

    [Fact]
    public void SemPalavraOuPalavraDesconhecida_MostraOUso()
    {
        var vazio = Rodar();
        Assert.Equal(ExitCodes.UsageError, vazio.Codigo);
        Assert.Contains("LorsaNex buscar <termo>", vazio.Erro);

        var desconhecida = Rodar("procurar", "x");
        Assert.Equal(ExitCodes.UsageError, desconhecida.Codigo);
        Assert.Contains("Comando desconhecido: procurar x", desconhecida.Erro);
    }

    [Fact]
    public void Buscar_SemIndice_DizComoComecar()
    {
        var (codigo, saida, _) = Rodar("buscar", "relatorio");

        Assert.Equal(ExitCodes.Success, codigo);
        Assert.Contains("O índice ainda não existe neste computador.", saida);
    }

    [Fact]
    public void Buscar_AchaPorNomeEPorConteudoSemAcento()
    {
        var pasta = Directory.CreateDirectory(Path.Combine(_raiz, "Documentos")).FullName;
        using (var store = new SearchIndexStore())
        {
            var id = store.EnsureFolder(pasta);
            store.BeginBatchSync(id);
            store.AppendBatch(id, [Arquivo(pasta, "relatorio-anual.txt"), Arquivo(pasta, "notas.txt")]);
            store.FinishBatchSync(id);
            store.IndexContent(id, "notas.txt", "A reunião sobre a instalação do servidor.", "sig-1", hadPreviousContent: false);
        }

        var porNome = Rodar("buscar", "relatorio");
        Assert.Contains("relatorio-anual.txt", porNome.Saida);
        Assert.Contains("1 resultado(s): 1 por nome, 0 por conteúdo.", porNome.Saida);

        var porConteudo = Rodar("buscar", "instalacao");
        Assert.Contains("notas.txt", porConteudo.Saida);
        Assert.Contains("0 por nome, 1 por conteúdo", porConteudo.Saida);

        var pastas = Rodar("pastas");
        Assert.Contains(pasta, pastas.Saida);
        Assert.Contains("2 arquivo(s)", pastas.Saida);
        Assert.Contains("Agent parado", pastas.Saida);
    }

    [Fact]
    public void Pastas_SemIndice_ListaVazia()
    {
        var (codigo, saida, _) = Rodar("pastas");

        Assert.Equal(ExitCodes.Success, codigo);
        Assert.Contains("Nenhuma pasta indexada ainda.", saida);
    }

    [Fact]
    public void Pastas_Subcomando_Aridade()
    {
        Assert.Equal(ExitCodes.UsageError, Rodar("pastas", "remover").Codigo);
        Assert.Equal(ExitCodes.UsageError, Rodar("pastas", "limpar").Codigo);
    }

    [Fact]
    public void PastasRemover_SemAgent_CodigoDeAgentIndisponivel()
    {
        var (codigo, _, erro) = Rodar("pastas", "remover", _raiz);

        Assert.Equal(ExitCodes.AgentUnavailable, codigo);
        Assert.Contains("O LorsaNex não está em execução", erro);
    }

    [Fact]
    public void Diagnostico_ConfereOFts5SemAcento()
    {
        var (codigo, saida, _) = Rodar("diagnostico");

        Assert.Equal(ExitCodes.Success, codigo);
        Assert.Contains("FTS5              disponível", saida);
        Assert.Contains("\"instalacao\" encontra \"Instalação\"", saida);
        Assert.Contains("Agent             parado", saida);
    }

    [Fact]
    public void Diagnostico_ContaOsProtegidosQueFicaramNoIndice()
    {
        var pasta = Directory.CreateDirectory(Path.Combine(_raiz, "Projeto")).FullName;
        using (var store = new SearchIndexStore())
        {
            var id = store.EnsureFolder(pasta);
            store.BeginBatchSync(id);
            store.AppendBatch(id, [Arquivo(pasta, "leia.txt"), Arquivo(pasta, ".git/config")]);
            store.FinishBatchSync(id);
        }

        var (_, saida, _) = Rodar("diagnostico");

        Assert.Contains("Caminhos protegidos no índice", saida);
        Assert.Contains("1 de 2 linha(s) em 1 pasta(s)", saida);
    }

    [Fact]
    public void Buscar_IndiceNumSchemaMaisNovo_ErroDeBanco()
    {
        using (var store = new SearchIndexStore())
        {
        }

        using (var conexao = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + SearchIndexStore.DefaultDatabasePath()))
        {
            conexao.Open();
            using var comando = conexao.CreateCommand();
            comando.CommandText = "PRAGMA user_version = 99;";
            comando.ExecuteNonQuery();
        }

        var (codigo, _, erro) = Rodar("buscar", "x");

        Assert.Equal(ExitCodes.DatabaseError, codigo);
        Assert.Contains("schema 99", erro);
    }

    private static LorsaNex.Walking.DiscoveredFile Arquivo(string pasta, string relativo)
    {
        var caminho = Path.Combine(pasta, relativo);
        Directory.CreateDirectory(Path.GetDirectoryName(caminho)!);
        File.WriteAllText(caminho, "x");
        return new LorsaNex.Walking.DiscoveredFile(caminho, relativo, Path.GetFileName(relativo), "sig-" + relativo, IsCloudOnly: false);
    }
}
