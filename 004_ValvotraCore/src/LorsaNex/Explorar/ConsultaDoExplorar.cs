/*
 * Serves the Explorar screen from the search index with one fresh read-only connection per call.
 * Consultar checks the cursor against the request's fingerprint before touching the database, then
 * sends a folder listing to Raizes or Pasta and every other section to Itens. Itens filters and
 * orders in SQL and pages by keyset, while Pasta loads a whole folder level and orders and pages
 * it in memory. Both hand their page to Pagina, which trims items until the JSON fits the byte cap
 * and builds the next cursor from the last item kept. Item and Existentes look up single keys or
 * batches of keys.
 */
using System.Globalization;
using System.Text.Json;
using LorsaNex.Index;
using Microsoft.Data.Sqlite;

namespace LorsaNex.Explorar;

/// <summary>
/// Lê o índice para o Explorar: uma página da seção pedida, um item pela chave, e quais
/// chaves ainda existem. Uma ligação somente leitura fresca por chamada, fechada logo.
///
/// A página anda por cursor (ordem pedida, desempate pela chave); o cursor carrega a
/// impressão do pedido e é recusado se ela não bate. Acima do teto de bytes a página sai
/// truncada, com o cursor no último item que coube.
/// </summary>
internal static class ConsultaDoExplorar
{
    /// <summary>
    /// Shared SELECT whose column positions ItemDe reads by index: 0 row_key, 1 title, 2
    /// relative_path, 3 content_signature, 4 tamanho, 5 modificado_em, 6 folder id, 7 display_name,
    /// 8 absolute_path. Adding or reordering columns here means updating ItemDe and Pasta's
    /// GetString(2) and GetString(7).
    /// </summary>
    private const string Colunas =
        "SELECT f.row_key, f.title, f.relative_path, f.content_signature, f.tamanho, f.modificado_em,\n"
        + "       p.id, p.display_name, p.absolute_path\n"
        + "FROM indexed_files f JOIN folders p ON p.id = f.folder_id\n";

    private const int ChavesPorConsulta = 200; // abaixo do limite de parâmetros do SQLite (999)

    /// <summary>O item de uma chave, com o estado de favorito; null se a chave não está no índice.</summary>
    internal static ItemDoExplorar? Item(string caminhoDoIndice, string arquivoDeFavoritos, string chave)
    {
        if (!File.Exists(caminhoDoIndice)) return null;
        using var conexao = Abrir(caminhoDoIndice);
        using var comando = conexao.CreateCommand();
        comando.CommandText = Colunas + "WHERE f.row_key = $chave;";
        comando.Parameters.AddWithValue("$chave", chave);
        using var leitor = comando.ExecuteReader();
        // The favorites file is read only when the key was found, so a missing key costs no file
        // read.
        return leitor.Read() ? ItemDe(leitor, FavoritosDoExplorar.Chaves(arquivoDeFavoritos)) : null;
    }

    /// <summary>
    /// Quais das chaves dadas ainda estão no índice. Null sem índice: sem ele não há como
    /// saber, e nada deve ser podado.
    /// </summary>
    internal static IReadOnlySet<string> Existentes(string caminhoDoIndice, IReadOnlyCollection<string> chaves)
    {
        if (!File.Exists(caminhoDoIndice)) return null!;
        var vivas = new HashSet<string>(StringComparer.Ordinal);
        using var conexao = Abrir(caminhoDoIndice);
        // Keys are queried in batches, one parameter each, so the placeholder count stays fixed
        // per query. For example, 450 keys run three queries of 200, 200 and 50. An empty
        // collection runs none and returns an empty set.
        foreach (var pedaco in chaves.Chunk(ChavesPorConsulta))
        {
            using var comando = conexao.CreateCommand();
            comando.CommandText = "SELECT row_key FROM indexed_files WHERE row_key IN ("
                + string.Join(",", pedaco.Select((_, i) => "$c" + i)) + ");";
            for (var i = 0; i < pedaco.Length; i++)
            {
                comando.Parameters.AddWithValue("$c" + i, pedaco[i]);
            }

            using var leitor = comando.ExecuteReader();
            while (leitor.Read())
            {
                vivas.Add(leitor.GetString(0));
            }
        }

        return vivas;
    }

    /// <summary>Uma página da seção pedida.</summary>
    internal static RespostaDeExplorar Consultar(string caminhoDoIndice, string arquivoDeFavoritos,
        PedidoNormalizado pedido, CancellationToken ct = default)
    {
        if (!File.Exists(caminhoDoIndice))
        {
            return RespostaDeExplorar.Falha(ContratoDoExplorar.StatusIndisponivel, "o índice não está disponível");
        }

        // The cursor is decoded before the database is opened, so a stale or foreign cursor is
        // rejected without any query.
        var impressao = CursorDoExplorar.Impressao(pedido);
        CursorDoExplorar.Posicao? posicao = null;
        if (pedido.Cursor is { } cursor)
        {
            posicao = CursorDoExplorar.Ler(cursor, impressao);
            if (posicao is null)
            {
                return RespostaDeExplorar.Falha(ContratoDoExplorar.StatusCursorInvalido);
            }
        }

        // Only SqliteException is turned into an unavailable response. A cancellation thrown by
        // ct.ThrowIfCancellationRequested passes through to the caller.
        try
        {
            var favoritos = FavoritosDoExplorar.Chaves(arquivoDeFavoritos);
            using var conexao = Abrir(caminhoDoIndice);
            if (pedido.Secao == ContratoDoExplorar.SecaoPastas)
            {
                // With no root chosen, the folder section lists the roots themselves as a single
                // page with no cursor.
                return pedido.Raiz is null
                    ? new RespostaDeExplorar(ContratoDoExplorar.StatusOk, Raizes(conexao))
                    : Pasta(conexao, pedido, posicao, impressao, favoritos, ct);
            }

            return Itens(conexao, pedido, posicao, impressao, favoritos, ct);
        }
        catch (SqliteException e)
        {
            return RespostaDeExplorar.Falha(ContratoDoExplorar.StatusIndisponivel, e.Message);
        }
    }

    private static RespostaDeExplorar Itens(SqliteConnection conexao, PedidoNormalizado pedido,
        CursorDoExplorar.Posicao? posicao, string impressao, HashSet<string> favoritos, CancellationToken ct)
    {
        // A cursor produced by a folder listing carries a folder phase and is refused here, even
        // though its fingerprint matched.
        if (posicao is not null && posicao.Fase != CursorDoExplorar.FaseItens)
        {
            return RespostaDeExplorar.Falha(ContratoDoExplorar.StatusCursorInvalido);
        }

        // The sort expression is also the keyset column. `numerica` decides whether the cursor
        // value is parsed as a long or compared as text.
        var (expressao, numerica, crescente) = Ordem(pedido.Ordem);
        var filtros = new List<string>();
        using var comando = conexao.CreateCommand();
        switch (pedido.Secao)
        {
            case ContratoDoExplorar.SecaoFotos:
                filtros.Add(FamiliaExplorar.ClausulaSql(FamiliaExplorar.Foto, "f.title"));
                break;
            case ContratoDoExplorar.SecaoTipo:
                filtros.Add(FamiliaExplorar.ClausulaSql(pedido.Tipo!, "f.title"));
                break;
            case ContratoDoExplorar.SecaoFavoritos:
                filtros.Add("f.row_key IN (SELECT value FROM json_each($favoritos))");
                // Favorites travel as one JSON array parameter expanded by json_each, so any
                // number of favorite keys fits in a single query.
                comando.Parameters.AddWithValue("$favoritos", JsonSerializer.Serialize(favoritos.ToArray(), CursorJson.Default.StringArray));
                break;
        }

        if (pedido.Raiz is not null)
        {
            filtros.Add("f.folder_id = $raiz");
            comando.Parameters.AddWithValue("$raiz", pedido.Raiz);
        }

        if (pedido.Desde is { } desde)
        {
            // Files with no modification date count as -1. They fail any Desde of 0 or more and
            // pass any Ate of -1 or more.
            filtros.Add("COALESCE(f.modificado_em, -1) >= $desde");
            comando.Parameters.AddWithValue("$desde", desde);
        }

        if (pedido.Ate is { } ate)
        {
            filtros.Add("COALESCE(f.modificado_em, -1) <= $ate");
            comando.Parameters.AddWithValue("$ate", ate);
        }

        // Keyset continuation resumes strictly after the last item of the previous page in the
        // same order, with the row key breaking ties.
        if (posicao is not null)
        {
            object valor = posicao.Valor;
            if (numerica)
            {
                if (!long.TryParse(posicao.Valor, NumberStyles.Integer, CultureInfo.InvariantCulture, out var numero))
                {
                    return RespostaDeExplorar.Falha(ContratoDoExplorar.StatusCursorInvalido);
                }
                valor = numero;
            }

            var comparacao = crescente ? ">" : "<";
            // Example in ascending order with a last value of 100 and key "k7": the next rows have
            // a value above 100, or a value of exactly 100 with a key after "k7". This matches the
            // ORDER BY below, which also sorts by row key in the same direction.
            filtros.Add($"({expressao} {comparacao} $v OR ({expressao} = $v AND f.row_key {comparacao} $k))");
            comando.Parameters.AddWithValue("$v", valor);
            comando.Parameters.AddWithValue("$k", posicao.Chave);
        }

        var direcao = crescente ? "ASC" : "DESC";
        comando.CommandText = Colunas
            + (filtros.Count > 0 ? "WHERE " + string.Join(" AND ", filtros) + "\n" : "")
            + $"ORDER BY {expressao} {direcao}, f.row_key {direcao}\nLIMIT $limite;";
        // One extra row is fetched only to learn whether another page exists. With Limite 50,
        // reading 51 rows sets haMais and drops the 51st.
        comando.Parameters.AddWithValue("$limite", pedido.Limite + 1);

        var itens = new List<ItemDoExplorar>();
        using (var leitor = comando.ExecuteReader())
        {
            while (leitor.Read())
            {
                ct.ThrowIfCancellationRequested();
                itens.Add(ItemDe(leitor, favoritos));
            }
        }

        var haMais = itens.Count > pedido.Limite;
        if (haMais) itens.RemoveAt(itens.Count - 1);
        // The cursor stores the last item's sort value as text, numeric orders via invariant
        // culture, so Itens can compare it again on the next call.
        return Pagina(itens, haMais, item => CursorDoExplorar.Codificar(impressao, CursorDoExplorar.FaseItens,
            ValorDaOrdem(item, pedido.Ordem), item.Chave!));
    }

    /// <summary>O conteúdo de uma pasta: primeiro as subpastas, por nome; depois os arquivos, na ordem pedida.</summary>
    private static RespostaDeExplorar Pasta(SqliteConnection conexao, PedidoNormalizado pedido,
        CursorDoExplorar.Posicao? posicao, string impressao, HashSet<string> favoritos, CancellationToken ct)
    {
        var pasta = pedido.Pasta ?? "";
        // The prefix ends in a slash so "fotos" does not match "fotos2/x". An empty folder means
        // the root, and every file in it matches.
        var prefixo = pasta.Length == 0 ? "" : pasta + "/";
        using var comando = conexao.CreateCommand();
        comando.CommandText = Colunas
            + "WHERE f.folder_id = $raiz AND substr(f.relative_path, 1, length($prefixo)) = $prefixo;";
        comando.Parameters.AddWithValue("$raiz", pedido.Raiz);
        comando.Parameters.AddWithValue("$prefixo", prefixo);

        // The set sorts subfolder names case-insensitively and also merges names that differ only
        // in case into one entry.
        var subpastas = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        var arquivos = new List<ItemDoExplorar>();
        string raizNome = "";
        using (var leitor = comando.ExecuteReader())
        {
            while (leitor.Read())
            {
                ct.ThrowIfCancellationRequested();
                // The root's display name is taken from the rows. When the folder has no files it
                // stays empty.
                raizNome = leitor.GetString(7);
                // Example with prefix "fotos/": "fotos/2020/a.jpg" leaves "2020/a.jpg" and adds
                // subfolder "2020", while "fotos/b.jpg" leaves "b.jpg" and becomes a file item.
                var resto = leitor.GetString(2)[prefixo.Length..];
                var barra = resto.IndexOf('/');
                if (barra >= 0) subpastas.Add(resto[..barra]);
                else arquivos.Add(ItemDe(leitor, favoritos));
            }
        }

        var (_, numerica, crescente) = Ordem(pedido.Ordem);
        // This in-memory order mirrors the SQL order in Itens. Size and date use the same -1 for
        // missing values, and titles compare case-insensitively.
        IEnumerable<ItemDoExplorar> ordenados = numerica
            ? arquivos.OrderBy(i => ValorNumerico(i, pedido.Ordem))
            : arquivos.OrderBy(i => i.Titulo, StringComparer.OrdinalIgnoreCase);
        // The cast is valid because both branches above return the result of OrderBy. Reverse for
        // descending order also reverses the key tie-break, as DESC does in Itens.
        ordenados = ((IOrderedEnumerable<ItemDoExplorar>)ordenados).ThenBy(i => i.Chave, StringComparer.Ordinal);
        if (!crescente) ordenados = ordenados.Reverse();

        // Subfolders always come before files, whatever the order asked for. Each entry keeps its
        // phase so a cursor can tell which part of the list it points into.
        var todos = subpastas
            .Select(nome => (Fase: CursorDoExplorar.FasePastas, Item: new ItemDoExplorar(
                ContratoDoExplorar.TipoPasta, Titulo: nome, Raiz: pedido.Raiz, RaizNome: raizNome,
                Pasta: prefixo + nome, Nome: nome)))
            .Concat(ordenados.Select(i => (Fase: CursorDoExplorar.FaseArquivos, Item: i)))
            .ToList();

        var inicio = 0;
        if (posicao is not null)
        {
            // Folders are found by their path and files by their row key. If that entry is gone
            // since the last page, the cursor is refused rather than restarting the list.
            var onde = todos.FindIndex(t => t.Fase == posicao.Fase
                && (t.Fase == CursorDoExplorar.FasePastas ? t.Item.Pasta : t.Item.Chave) == posicao.Chave);
            if (onde < 0)
            {
                return RespostaDeExplorar.Falha(ContratoDoExplorar.StatusCursorInvalido);
            }
            inicio = onde + 1;
        }

        var pagina = todos.Skip(inicio).Take(pedido.Limite).ToList();
        // More remain when the entries before and inside this page don't reach the end of the
        // list.
        var haMais = inicio + pagina.Count < todos.Count;
        return Pagina([.. pagina.Select(t => t.Item)], haMais, item => item.EhArquivo
            ? CursorDoExplorar.Codificar(impressao, CursorDoExplorar.FaseArquivos, ValorDaOrdem(item, pedido.Ordem), item.Chave!)
            : CursorDoExplorar.Codificar(impressao, CursorDoExplorar.FasePastas, item.Nome ?? "", item.Pasta!));
    }

    private static List<ItemDoExplorar> Raizes(SqliteConnection conexao)
    {
        using var comando = conexao.CreateCommand();
        // Roots are sorted by name case-insensitively, with the id breaking ties between equal
        // names.
        comando.CommandText = "SELECT id, display_name FROM folders ORDER BY display_name COLLATE NOCASE, id;";
        var raizes = new List<ItemDoExplorar>();
        using var leitor = comando.ExecuteReader();
        while (leitor.Read())
        {
            raizes.Add(new ItemDoExplorar(ContratoDoExplorar.TipoRaiz, Chave: leitor.GetString(0),
                Titulo: leitor.GetString(1), Raiz: leitor.GetString(0), RaizNome: leitor.GetString(1),
                Nome: leitor.GetString(1)));
        }

        return raizes;
    }

    /// <summary>A resposta com os itens que cabem no teto de bytes; o cursor aponta o último que coube.</summary>
    private static RespostaDeExplorar Pagina(List<ItemDoExplorar> itens, bool haMais, Func<ItemDoExplorar, string> cursorDe)
    {
        // Each pass rebuilds the response and measures its UTF-8 JSON. Too large drops the last
        // item and marks the page truncated. One item is always kept, even if it alone exceeds the
        // cap.
        var truncado = false;
        while (true)
        {
            var resposta = new RespostaDeExplorar(ContratoDoExplorar.StatusOk, itens, haMais || truncado,
                (haMais || truncado) && itens.Count > 0 ? cursorDe(itens[^1]) : null, truncado);
            if (itens.Count <= 1
                || JsonSerializer.SerializeToUtf8Bytes(resposta, ExplorarJson.Default.RespostaDeExplorar).Length
                    <= ContratoDoExplorar.TetoDaRespostaEmBytes)
            {
                return resposta;
            }

            itens = itens[..^1];
            truncado = true;
        }
    }

    /// <summary>
    /// Any order not listed falls to the default: newest first by modification date. The missing
    /// value -1 puts undated files first in OrdemAntigos and last in descending orders.
    /// </summary>
    private static (string Expressao, bool Numerica, bool Crescente) Ordem(string ordem) => ordem switch
    {
        ContratoDoExplorar.OrdemAntigos => ("COALESCE(f.modificado_em, -1)", true, true),
        ContratoDoExplorar.OrdemNomeAZ => ("f.title COLLATE NOCASE", false, true),
        ContratoDoExplorar.OrdemNomeZA => ("f.title COLLATE NOCASE", false, false),
        ContratoDoExplorar.OrdemTamanho => ("COALESCE(f.tamanho, -1)", true, false),
        _ => ("COALESCE(f.modificado_em, -1)", true, false),
    };

    /// <summary>
    /// For every numeric order except size, the value is the date, matching the default branch of
    /// Ordem.
    /// </summary>
    private static long ValorNumerico(ItemDoExplorar item, string ordem)
        => (ordem == ContratoDoExplorar.OrdemTamanho ? item.Tamanho : item.Data) ?? -1;

    private static string ValorDaOrdem(ItemDoExplorar item, string ordem) => Ordem(ordem).Numerica
        ? ValorNumerico(item, ordem).ToString(CultureInfo.InvariantCulture)
        : item.Titulo ?? "";

    private static ItemDoExplorar ItemDe(SqliteDataReader leitor, HashSet<string> favoritos)
    {
        var chave = leitor.GetString(0);
        var titulo = leitor.GetString(1);
        var relativo = leitor.GetString(2);
        var familia = FamiliaExplorar.De(titulo);
        // The last slash splits the relative path. "a/b/c.txt" gives folder "a/b" and name
        // "c.txt", while a path with no slash gives an empty folder and the whole path as the
        // name.
        var barra = relativo.LastIndexOf('/');
        return new ItemDoExplorar(
            familia,
            chave,
            titulo,
            FamiliaExplorar.ExtensaoDe(titulo),
            leitor.IsDBNull(4) ? null : leitor.GetInt64(4),
            leitor.IsDBNull(5) ? null : leitor.GetInt64(5),
            leitor.GetString(6),
            leitor.GetString(7),
            barra < 0 ? "" : relativo[..barra],
            leitor.IsDBNull(3) ? null : leitor.GetString(3),
            Miniatura: familia == FamiliaExplorar.Foto,
            Favorito: favoritos.Contains(chave),
            Nome: barra < 0 ? relativo : relativo[(barra + 1)..])
        {
            CaminhoAbsoluto = SearchIndexStore.ToAbsolutePath(leitor.GetString(8), relativo),
            CaminhoRelativo = relativo,
        };
    }

    private static SqliteConnection Abrir(string caminhoDoIndice)
    {
        // Read-only mode lets queries run against the index file without opening it for writing.
        var conexao = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = caminhoDoIndice,
            Mode = SqliteOpenMode.ReadOnly,
        }.ToString());
        conexao.Open();
        using var espera = conexao.CreateCommand();
        // Reads wait up to 5 seconds for a lock held by another connection before failing with a
        // busy error, which Consultar reports as unavailable. The caller owns and disposes the
        // returned connection.
        espera.CommandText = "PRAGMA busy_timeout = 5000;";
        espera.ExecuteNonQuery();
        return conexao;
    }
}
