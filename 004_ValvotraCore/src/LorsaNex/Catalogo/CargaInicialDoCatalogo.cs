using Microsoft.Data.Sqlite;

namespace LorsaNex.Catalogo;

/// <summary>
/// Semeia o histórico do catálogo a partir de um <c>index.sqlite</c> que já existia antes
/// dele: primeiro os nomes (uma adição por arquivo), depois o conteúdo (uma alteração com
/// corpo substituído por arquivo que tem texto no índice).
///
/// Só entra o que o histórico ainda não conhece, então rodar de novo a cada abertura
/// completa o que uma semeadura interrompida deixou para trás. Histórico já podado não é
/// semeado: o que saiu dele foi visto pelos pareados, e quem ficou para trás faz resync.
/// </summary>
internal sealed class CargaInicialDoCatalogo(string caminhoDoIndice, CatalogoStore store)
{
    /// <summary>Adiciona ao histórico cada arquivo do índice que ele ainda não conhece.</summary>
    /// <returns>Quantos arquivos foram semeados.</returns>
    internal int Executar(RegistroDeAlteracoes registro)
    {
        if (Podado(registro))
        {
            return 0;
        }

        var conhecidas = Chaves("SELECT DISTINCT row_key FROM catalogo_alteracao;");
        var novas = LinhasDoIndice(comConteudo: false).Where(l => !conhecidas.Contains(l.RowKey));
        return Registrar(registro, novas, OperacaoDoCatalogo.Adicionado, EstadoDoCorpo.NaoMudou,
            ProdutorDeCatalogo.AlteracoesPorVersao);
    }

    /// <summary>
    /// Marca como corpo substituído cada arquivo com texto no índice cujo corpo o
    /// histórico ainda não levou; o texto sai do índice na hora de atender.
    /// </summary>
    /// <returns>Quantos corpos foram semeados.</returns>
    internal int ExecutarConteudo(RegistroDeAlteracoes registro)
    {
        if (Podado(registro))
        {
            return 0;
        }

        var comCorpo = Chaves("SELECT DISTINCT row_key FROM catalogo_alteracao WHERE corpo = 1;");
        var novas = LinhasDoIndice(comConteudo: true).Where(l => !comCorpo.Contains(l.RowKey));
        return Registrar(registro, novas, OperacaoDoCatalogo.Alterado, EstadoDoCorpo.Substituido,
            ProdutorDeCatalogo.ComCorpoPorVersao);
    }

    private static bool Podado(RegistroDeAlteracoes registro)
        => registro.VersaoAtual > 0 && registro.MenorVersaoDisponivel != 1;

    private static int Registrar(RegistroDeAlteracoes registro, IEnumerable<AlteracaoDoCatalogo> linhas,
        OperacaoDoCatalogo operacao, EstadoDoCorpo corpo, int porVersao)
    {
        var total = 0;
        foreach (var pedaco in linhas.Chunk(porVersao))
        {
            registro.Registrar([.. pedaco.Select(l => l with { Operacao = operacao, Corpo = corpo })]);
            total += pedaco.Length;
        }

        return total;
    }

    private HashSet<string> Chaves(string sql)
    {
        var chaves = new HashSet<string>(StringComparer.Ordinal);
        using var comando = store.Comando(sql);
        using var leitor = comando.ExecuteReader();
        while (leitor.Read())
        {
            chaves.Add(leitor.GetString(0));
        }

        return chaves;
    }

    /// <summary>As linhas do índice como o índice as relataria ao catálogo, em ordem de chave.</summary>
    private List<AlteracaoDoCatalogo> LinhasDoIndice(bool comConteudo)
    {
        var linhas = new List<AlteracaoDoCatalogo>();
        var sb = new SqliteConnectionStringBuilder { DataSource = caminhoDoIndice, Mode = SqliteOpenMode.ReadOnly };
        using var conexao = new SqliteConnection(sb.ToString());
        conexao.Open();
        using var comando = conexao.CreateCommand();
        comando.CommandText =
            "SELECT f.row_key, f.title, f.relative_path, f.content_signature, p.origin, p.id, p.display_name,\n"
            + "       COALESCE(f.tamanho, 0), COALESCE(f.modificado_em, 0)\n"
            + "FROM indexed_files f JOIN folders p ON p.id = f.folder_id\n"
            + (comConteudo ? "WHERE f.row_key IN (SELECT row_key FROM file_contents WHERE body <> '')\n" : "")
            + "ORDER BY f.row_key;";
        using var leitor = comando.ExecuteReader();
        while (leitor.Read())
        {
            linhas.Add(new AlteracaoDoCatalogo(
                OperacaoDoCatalogo.Adicionado,
                leitor.GetString(0),
                leitor.GetString(1),
                leitor.GetString(2),
                leitor.IsDBNull(3) ? null : leitor.GetString(3),
                leitor.GetString(4),
                leitor.GetString(5),
                leitor.GetString(6),
                leitor.GetInt64(7),
                leitor.GetInt64(8)));
        }

        return linhas;
    }
}
