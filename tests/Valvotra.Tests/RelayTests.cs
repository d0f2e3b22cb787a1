/*
 * Exercises catalogue exchange between two devices, each backed by its own SQLite store in a
 * temporary folder. One device's change register is seeded from a fake index and read back as a
 * range of deltas from a given version. The other device applies that range and then finds files
 * through its own local search. Further tests cover a pruned history forcing a resync, a gapped
 * range applying nothing, and a sealed response that is fragmented, reassembled and opened only by
 * the device that asked. The remaining tests check cursor paging in the explorer and the Relay
 * join and track frames; Dispose releases pooled connections before removing the folder.
 */
using System.Text.Json.Nodes;
using LorsaNex.Catalogo;
using LorsaNex.E2EE;
using LorsaNex.Explorar;
using LorsaNex.Relay;
using Microsoft.Data.Sqlite;

namespace Valvotra.Tests;

/// <summary>
/// A troca do catálogo entre dois aparelhos: o histórico de um (semeado do índice) vira deltas,
/// o outro aplica e acha o arquivo sem rede; histórico podado pede resync; a resposta selada só
/// abre para quem pediu. E o quadro de entrada no canal do Relay.
/// </summary>
public sealed class RelayTests : IDisposable
{
    /// <summary>
    /// Device ids in GUID form. A is the device whose catalogue is served, B is the requester, and
    /// C is a third device that A also trusts.
    /// </summary>
    private const string A = "11111111-1111-4111-8111-111111111111";
    private const string B = "22222222-2222-4222-8222-222222222222";
    private const string C = "33333333-3333-4333-8333-333333333333";

    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own directory and the
    /// fixed names a.sqlite and b.sqlite never collide.
    /// </summary>
    private readonly string _pasta = Directory.CreateTempSubdirectory("valvotra-relay-").FullName;

    public void Dispose()
    {
        // Pooled connections can keep the database files open, so clearing the pools first lets
        // the recursive delete succeed.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_pasta, recursive: true);
    }

    [Fact]
    public void OCatalogoSemeadoDoIndiceChegaAoOutroAparelhoQueAchaOArquivoSemRede()
    {
        var indice = Indice(("f1:contrato.pdf", "Contrato de Aluguel.pdf", "texto do contrato"), ("f1:nota.txt", "Nota.txt", ""));
        using var deA = new CatalogoStore(Path.Combine(_pasta, "a.sqlite"));
        using var deB = new CatalogoStore(Path.Combine(_pasta, "b.sqlite"));
        var registro = new RegistroDeAlteracoes(deA);
        var carga = new CargaInicialDoCatalogo(indice, deA);

        // Two indexed files give two seeded entries. Only the contract has a non-empty body, so
        // the content pass records one; the note's empty body is not counted.
        Assert.Equal(2, carga.Executar(registro));
        Assert.Equal(1, carga.ExecutarConteudo(registro));
        // Rodar de novo na próxima abertura não repete o que o histórico já tem.
        Assert.Equal(0, carga.Executar(registro));
        Assert.Equal(0, carga.ExecutarConteudo(registro));

        var aplicador = new AplicadorDeDeltas(deB);
        // B asks for deltas starting at the version it already holds for A. The register's
        // generation travels with the range and its resync flag.
        var faixa = registro.DeltasDesde(aplicador.VersaoDe(A));
        var aplicado = aplicador.Aplicar(A, faixa.Lotes, faixa.PrecisaResync, registro.Geracao);

        Assert.Equal(DesfechoDaAplicacao.Aplicado, aplicado.Desfecho);
        Assert.Equal(registro.VersaoAtual, aplicador.VersaoDe(A));
        var acerto = Assert.Single(new BuscaNoCatalogo(deB).Buscar("aluguel"));
        // The hit carries the folder's display name and origin from the index's folders row, so B
        // can say where the file lives without contacting A.
        Assert.Equal(("f1:contrato.pdf", "Pasta", "windows"), (acerto.RowKey, acerto.LocalizacaoNome, acerto.Origem));

        // A remoção segue como delta desde a versão que B já tem.
        registro.Registrar([AlteracaoDoCatalogo.Removido("f1:contrato.pdf", "Contrato de Aluguel.pdf", "contrato.pdf")]);
        // Only the removal lies beyond B's current version, so a single batch confirms that
        // earlier batches are not resent.
        faixa = registro.DeltasDesde(aplicador.VersaoDe(A));
        Assert.Single(faixa.Lotes);
        aplicador.Aplicar(A, faixa.Lotes, faixa.PrecisaResync, registro.Geracao);
        Assert.Empty(new BuscaNoCatalogo(deB).Buscar("aluguel"));
    }

    [Fact]
    public void HistoricoPodadoPedeResyncELacunaNaoAplicaNada()
    {
        using var deA = new CatalogoStore(Path.Combine(_pasta, "a.sqlite"));
        using var deB = new CatalogoStore(Path.Combine(_pasta, "b.sqlite"));
        var registro = new RegistroDeAlteracoes(deA);
        // Each Registrar call produces its own batch, so the loop leaves three successive
        // versions.
        for (var i = 0; i < 3; i++)
        {
            registro.Registrar([new AlteracaoDoCatalogo(OperacaoDoCatalogo.Adicionado, $"k{i}", $"doc{i}.txt", $"doc{i}.txt", null)]);
        }
        var aplicador = new AplicadorDeDeltas(deB);

        // Starting at version 1 leaves out the first batch. B holds nothing yet, so the range
        // begins past its version and is reported as missing versions. ItensDe then confirms that
        // no partial data was written.
        var semAPrimeira = registro.DeltasDesde(1).Lotes;
        Assert.Equal(DesfechoDaAplicacao.FaltamVersoes, aplicador.Aplicar(A, semAPrimeira).Desfecho);
        Assert.Equal(0, aplicador.ItensDe(A));

        // Keeping one entry drops the start of the history. A request from 0 can no longer be
        // answered with deltas and is flagged for resync, and the applier honours the flag instead
        // of applying the retained tail.
        registro.Podar(reter: 1);
        var faixa = registro.DeltasDesde(0);
        Assert.True(faixa.PrecisaResync);
        Assert.Equal(DesfechoDaAplicacao.ResyncNecessario, aplicador.Aplicar(A, faixa.Lotes, faixa.PrecisaResync).Desfecho);
        // Histórico podado não é semeado de novo pela carga inicial.
        Assert.Equal(0, new CargaInicialDoCatalogo(Indice(("f1:x.txt", "x.txt", "")), deA).Executar(registro));
    }

    [Fact]
    public void ARespostaSeladaSoAbreParaQuemPediu()
    {
        using var deA = new CatalogoStore(Path.Combine(_pasta, "a.sqlite"));
        var registro = new RegistroDeAlteracoes(deA);
        registro.Registrar([new AlteracaoDoCatalogo(OperacaoDoCatalogo.Adicionado, "k", "Orçamento.xlsx", "Orçamento.xlsx", null)]);
        using var cofreA = Cofre(A);
        using var cofreB = Cofre(B);
        using var cofreC = Cofre(C);
        // Trust is set both ways between A and B and between A and C, but never between B and C.
        foreach (var (um, outro) in new[] { (cofreA, cofreB), (cofreA, cofreC) })
        {
            um.AutorizarAutomaticamente(outro.Eu.Material);
            outro.AutorizarAutomaticamente(um.Eu.Material);
        }
        // The server takes delegates for its own id and its register, and it seals with A's vault.
        var atendente = new AtendenteDeCatalogo(() => A, () => registro, selo: new SeloPeloCofre(cofreA));

        // Every request is addressed to B; only the vault and id used to open the response vary.
        // The C case therefore shows that the seal is bound to the requester, not to trust in A.
        RespostaDeCatalogo Abrir(ISeloDoCatalogo selo, string eu)
        {
            var remontagem = new RemontagemDoCatalogo();
            foreach (var f in atendente.Fragmentar(new PedidoDeCatalogo("r1", A, 0, B)))
            {
                remontagem.Receber(f);
            }
            return AberturaDaResposta.Montar(remontagem, selo, eu, null);
        }

        var deB = Abrir(new SeloPeloCofre(cofreB), B);
        Assert.Equal("ok", deB.Status);
        Assert.Equal("Orçamento.xlsx", Assert.Single(Assert.Single(deB.Lotes).Alteracoes).Titulo);
        Assert.Equal(registro.Geracao, deB.Geracao);
        // C confia em A, mas a resposta foi selada para B.
        Assert.Equal("erro", Abrir(new SeloPeloCofre(cofreC), C).Status);

        // A requester id that no vault has authorised gets back a single fragment with status
        // sem_confianca and no sealed batches.
        var estranho = atendente.Fragmentar(new PedidoDeCatalogo("r2", A, 0, "44444444-4444-4444-8444-444444444444"));
        Assert.Equal("sem_confianca", Assert.Single(estranho).Status);
    }

    [Fact]
    public void OCorpoSaiDoIndiceNaRespostaEOOutroAparelhoAchaAPalavraDeDentroSemRede()
    {
        var indice = Indice(("f1:contrato.pdf", "Contrato.pdf", "cláusula de reajuste"), ("f1:nota.txt", "Nota.txt", ""));
        using var deA = new CatalogoStore(Path.Combine(_pasta, "a.sqlite"));
        using var deB = new CatalogoStore(Path.Combine(_pasta, "b.sqlite"));
        var registro = new RegistroDeAlteracoes(deA);
        var carga = new CargaInicialDoCatalogo(indice, deA);
        carga.Executar(registro);
        carga.ExecutarConteudo(registro);
        using var cofreA = Cofre(A);
        using var cofreB = Cofre(B);
        cofreA.AutorizarAutomaticamente(cofreB.Eu.Material);
        cofreB.AutorizarAutomaticamente(cofreA.Eu.Material);
        // The body resolver reads texts from the index by key, so the response carries the
        // contents of the files the content pass recorded.
        var atendente = new AtendenteDeCatalogo(() => A, () => registro, selo: new SeloPeloCofre(cofreA),
            corpos: chaves => LorsaNex.Arquivo.ResolvedorDeArquivo.Textos(indice, chaves));

        var remontagem = new RemontagemDoCatalogo();
        foreach (var f in atendente.Fragmentar(new PedidoDeCatalogo("r1", A, 0, B)))
        {
            remontagem.Receber(f);
        }
        var resposta = AberturaDaResposta.Montar(remontagem, new SeloPeloCofre(cofreB), B, null);
        // The response's batches are mapped back into domain batches, casting the numeric
        // operation and body-state fields to their enums. The timestamp is the current time, not a
        // value taken from the response.
        var lotes = resposta.Lotes.Select(l => new LoteDeAlteracoes(l.Versao, DateTimeOffset.UtcNow,
            [.. l.Alteracoes.Select(a => new AlteracaoDoLote(a.Sequencia, (OperacaoDoCatalogo)a.Operacao, a.RowKey, a.Titulo,
                a.Caminho, a.Assinatura, Corpo: (EstadoDoCorpo)a.Corpo, Texto: a.Texto))])).ToList();
        new AplicadorDeDeltas(deB).Aplicar(A, lotes);

        // The word appears only in the body, not in the title, so this hit proves the text
        // travelled and was indexed on B.
        Assert.Equal("f1:contrato.pdf", Assert.Single(new BuscaNoCatalogo(deB).Buscar("reajuste")).RowKey);
    }

    [Fact]
    public void OExplorarPaginaPorCursorRecusaCursorDeOutraOrdemEListaOFavorito()
    {
        var indice = Indice(("f1:a.pdf", "a.pdf", ""), ("f1:b.pdf", "b.pdf", ""), ("f1:c.jpg", "c.jpg", ""));
        // A page size of 2 over three files in name A–Z order gives one full page and then one
        // item.
        var pedido = new PedidoNormalizado("arquivos", null, ContratoDoExplorar.OrdemNomeAZ, 2);

        var primeira = AtendimentoDoExplorar.Responder(pedido, indice);
        // The cursor from page one returns the remaining file. Reusing it with Z–A order yields
        // the invalid-cursor status, because a cursor belongs to the order it was issued under.
        var segunda = AtendimentoDoExplorar.Responder(pedido with { Cursor = primeira.Cursor }, indice);
        var outraOrdem = AtendimentoDoExplorar.Responder(pedido with { Ordem = ContratoDoExplorar.OrdemNomeZA, Cursor = primeira.Cursor }, indice);
        // Favouriting b.pdf returns that one item marked as favourite. The later favourites
        // request lists it, so favourite state persists between calls on the same index.
        var favoritado = AtendimentoDoExplorar.Responder(pedido with { Acao = "favoritar", Chave = "f1:b.pdf" }, indice);
        var favoritos = AtendimentoDoExplorar.Responder(pedido with { Secao = "favoritos" }, indice);

        Assert.Equal(["a.pdf", "b.pdf"], primeira.Lista.Select(i => i.Titulo));
        Assert.True(primeira.HaMais);
        Assert.Equal(["c.jpg"], segunda.Lista.Select(i => i.Titulo));
        Assert.False(segunda.HaMais);
        Assert.Equal(ContratoDoExplorar.StatusCursorInvalido, outraOrdem.Status);
        Assert.True(Assert.Single(favoritado.Lista).Favorito);
        Assert.Equal("f1:b.pdf", Assert.Single(favoritos.Lista).Chave);
    }

    [Fact]
    public void OQuadroDeEntradaVaiAoCanalPrivadoDaContaComOJwt()
    {
        var topico = ProtocoloRelay.TopicoDaConta("u1");
        var quadro = ProtocoloRelay.MontarEntrada(topico, "jwt", "", "1");

        Assert.Equal("realtime:valvotra:conta:u1", (string)quadro["topic"]!);
        Assert.Equal("phx_join", (string)quadro["event"]!);
        // The join frame sends no presence configuration.
        Assert.Null(quadro["payload"]!["config"]!["presence"]);
        // A join frame whose payload has no access token must be rejected by Conferir.
        var semJwt = JsonNode.Parse("""{"topic":"t","event":"phx_join","payload":{"config":{"private":true}}}""")!.AsObject();
        Assert.Throws<ProtocoloVioladoException>(() => ProtocoloRelay.Conferir(semJwt));

        // Miniaturas suportadas com a busca visual desligada: o anúncio não as dá por habilitadas.
        var meta = ProtocoloRelay.MontarTrack(topico, A, "2", new CapacidadeVisual(true, false, true))["payload"]!["payload"]!;
        Assert.True((bool)meta["miniaturas_suportadas"]!);
        Assert.False((bool)meta["miniaturas_habilitadas"]!);
    }

    /// <summary>
    /// Each vault gets a new software key, so every call creates a distinct identity with that id.
    /// </summary>
    private static Cofre Cofre(string id) => new(new Identidade(id, 1, new ChaveDeSoftware()));

    private string Indice(params (string RowKey, string Titulo, string Corpo)[] arquivos)
    {
        // A unique file per call keeps the indexes of different tests and calls apart.
        var caminho = Path.Combine(_pasta, $"index-{Guid.NewGuid():N}.sqlite");
        using var conexao = new SqliteConnection($"Data Source={caminho}");
        conexao.Open();
        using var comando = conexao.CreateCommand();
        // The schema supplies the tables the catalogue and explorer read: folders, indexed_files,
        // and an FTS5 file_contents table with row_key unindexed. It also adds one folder, f1,
        // named Pasta with origin windows.
        comando.CommandText = """
            CREATE TABLE folders (id TEXT PRIMARY KEY, display_name TEXT NOT NULL, absolute_path TEXT NOT NULL,
                path_key TEXT NOT NULL UNIQUE, date_added TEXT NOT NULL, origin TEXT NOT NULL DEFAULT 'windows');
            CREATE TABLE indexed_files (row_key TEXT PRIMARY KEY, folder_id TEXT NOT NULL, title TEXT NOT NULL,
                relative_path TEXT NOT NULL, content_signature TEXT, tamanho INTEGER, modificado_em INTEGER);
            CREATE VIRTUAL TABLE file_contents USING fts5(row_key UNINDEXED, body);
            INSERT INTO folders VALUES ('f1', 'Pasta', '/tmp/pasta', '/tmp/pasta', '2026-01-01', 'windows');
            """;
        comando.ExecuteNonQuery();
        foreach (var (rowKey, titulo, corpo) in arquivos)
        {
            // The title doubles as the relative path, while signature, size and modification time
            // are fixed. Every file gets a contents row, even when its body is empty.
            comando.CommandText = """
                INSERT INTO indexed_files VALUES ($k, 'f1', $t, $t, 'sig', 10, 20);
                INSERT INTO file_contents (row_key, body) VALUES ($k, $c);
                """;
            // The same command is reused on every pass, so the old parameters must be cleared
            // before the new ones are bound.
            comando.Parameters.Clear();
            comando.Parameters.AddWithValue("$k", rowKey);
            comando.Parameters.AddWithValue("$t", titulo);
            comando.Parameters.AddWithValue("$c", corpo);
            comando.ExecuteNonQuery();
        }
        return caminho;
    }
}
