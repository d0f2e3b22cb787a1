using Microsoft.Data.Sqlite;
using LorsaNex.Index;
using LorsaNex.Walking;

namespace LorsaNex.Catalogo;

/// <summary>
/// Confere, antes de publicar, quais alterações do catálogo o índice atual conhece e a política de caminho não protege. Só essas saem, e as remoções passam sempre.
/// </summary>
internal sealed class ProtecaoDoCatalogo(Func<string?> caminhoDoIndice, PathPolicy? politica = null)
{
    private const int ChavesPorConsulta = 200; // abaixo do limite de parâmetros do SQLite (999)

    private readonly PathPolicy _politica = politica ?? PathPolicy.Default;

    /// Mantém em cada lote as remoções e as alterações cuja chave está no índice e não é protegida pela política de caminho, na ordem em que vieram; cada lote mantém versão e instante.
    internal IReadOnlyList<LoteDeAlteracoes> Publicaveis(IReadOnlyList<LoteDeAlteracoes> lotes)
    {
        // Only non-removal keys need checking, and each key is queried once even if it appears in
        // several lots.
        var chaves = lotes
            .SelectMany(l => l.Alteracoes)
            .Where(a => a.Operacao is not OperacaoDoCatalogo.Removido)
            .Select(a => a.RowKey)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        if (chaves.Length == 0)
        {
            return lotes; // só remoções: não há o que conferir, nem leitura de índice que custe abrir
        }

        var publicavel = NoIndice(chaves);
        // A key missing from the index has no entry and defaults to false, so it is dropped. A lot
        // whose changes are all dropped is kept, with an empty list.
        return lotes.Select(l => l with
        {
            Alteracoes = [.. l.Alteracoes.Where(a => a.Operacao is OperacaoDoCatalogo.Removido
                || publicavel.GetValueOrDefault(a.RowKey))],
        }).ToList();
    }

    private Dictionary<string, bool> NoIndice(string[] chaves)
    {
        // A null index path falls back to the default database path.
        var indice = caminhoDoIndice() ?? SearchIndexStore.DefaultDatabasePath();
        if (!File.Exists(indice))
        {
            // sem o índice não há como conferir: recusa em vez de publicar às cegas
            throw new IOException("o índice não está disponível para conferir o catálogo");
        }

        var candidatos = new List<(string RowKey, string CaminhoPasta, string CaminhoRelativo)>(chaves.Length);
        // Read-only mode never creates or writes the index file.
        var sb = new SqliteConnectionStringBuilder { DataSource = indice, Mode = SqliteOpenMode.ReadOnly };
        using (var conexao = new SqliteConnection(sb.ToString()))
        {
            conexao.Open();
            // For example, 450 keys run as three queries of 200, 200 and 50.
            foreach (var pedaco in chaves.Chunk(ChavesPorConsulta))
            {
                using var cmd = conexao.CreateCommand();
                // Keys go in as parameters $c0 to $cN, never as SQL text. The names restart in
                // each chunk because each command is new.
                cmd.CommandText = "SELECT f.row_key, p.absolute_path, f.relative_path FROM indexed_files f JOIN folders p ON p.id = f.folder_id WHERE f.row_key IN (" + string.Join(",", pedaco.Select((_, i) => "$c" + i)) + ");";
                for (var i = 0; i < pedaco.Length; i++)
                {
                    cmd.Parameters.AddWithValue("$c" + i, pedaco[i]);
                }

                using var leitor = cmd.ExecuteReader();
                while (leitor.Read())
                {
                    candidatos.Add((leitor.GetString(0), leitor.GetString(1), leitor.GetString(2)));
                }
            }
        }

        // a política de caminho decide cada linha encontrada no índice
        var decididos = new Dictionary<string, bool>(candidatos.Count, StringComparer.Ordinal);
        foreach (var (chave, pasta, relativo) in candidatos)
        {
            // A row is publishable only when the policy returns no protection. If a key repeats,
            // the last row decides.
            decididos[chave] = _politica.Protecao(pasta, SearchIndexStore.ToAbsolutePath(pasta, relativo), false, true) is null;
        }

        return decididos;
    }
}
