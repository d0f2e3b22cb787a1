/*
 * Keeps one embedding per photo in a SQLite file, with a meta key-value table holding the
 * embedding space and a change counter. One connection is shared, and every public or internal
 * method serializes on _trava; private helpers named SemTrava assume the lock is already held.
 * Writes run in a transaction that also bumps the counter, so readers can tell when cached results
 * are stale. GravarVetor pins the space on the first vector and refuses others. The indexer reads
 * LinhasDaPasta to skip unchanged photos, and search walks vectors through Percorrer.
 */
using Microsoft.Data.Sqlite;

namespace Valvotra.Core.Visual;

/// <summary>Uma linha do índice visual, sem o vetor.</summary>
public sealed record LinhaVisual(
    string RowKey,
    string FolderId,
    string CaminhoRelativo,
    EstadoVisual Estado,
    long ModificadoEm,
    long Tamanho);

/// <summary>
/// O índice visual: um vetor por foto, em <c>indice-visual.sqlite</c> ao lado do
/// <c>index.sqlite</c>. Também guarda o espaço de embedding dos vetores gravados e uma
/// marca de conteúdo que muda a cada escrita.
/// </summary>
public sealed class IndiceVisualStore : IDisposable
{
    /// <summary>
    /// SQLite waits this long for a lock held by another connection before failing with busy.
    /// </summary>
    private const int EsperaOcupadoMs = 5_000;
    private readonly SqliteConnection _conexao;
    /// <summary>
    /// Guards the single connection, because reads also issue commands on it.
    /// </summary>
    private readonly Lock _trava = new();

    public IndiceVisualStore(string? caminho = null)
    {
        CaminhoDoBanco = caminho ?? CaminhoPadrao();
        try
        {
            var pasta = Path.GetDirectoryName(CaminhoDoBanco);
            // A bare file name has no directory part, so nothing is created and the relative path
            // is used.
            if (!string.IsNullOrEmpty(pasta)) Directory.CreateDirectory(pasta);
            // Without pooling, Dispose really closes the file.
            _conexao = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = CaminhoDoBanco,
                Mode = SqliteOpenMode.ReadWriteCreate,
                Pooling = false,
            }.ToString());
            _conexao.Open();
            Executar($"PRAGMA busy_timeout = {EsperaOcupadoMs};");
            Executar("PRAGMA journal_mode = WAL;");
            // Under WAL, NORMAL skips the sync on each commit at the cost of the latest commits on
            // power loss.
            Executar("PRAGMA synchronous = NORMAL;");
            // vetor stays NULL for photos marked as failed or unsupported; the folder_id index
            // serves the per-folder reads and deletes.
            Executar("""
                CREATE TABLE IF NOT EXISTS meta (chave TEXT PRIMARY KEY, valor TEXT NOT NULL);
                CREATE TABLE IF NOT EXISTS foto (
                    row_key TEXT PRIMARY KEY,
                    folder_id TEXT NOT NULL,
                    caminho TEXT NOT NULL,
                    modificado_em INTEGER NOT NULL,
                    tamanho INTEGER NOT NULL,
                    estado INTEGER NOT NULL,
                    vetor BLOB NULL);
                CREATE INDEX IF NOT EXISTS foto_pasta ON foto(folder_id);
                """);
        }
        catch (Exception ex) when (ex is SqliteException or IOException or UnauthorizedAccessException)
        {
            // Still null when the failure happened before the connection was created, for example
            // in CreateDirectory.
            _conexao?.Dispose();
            throw new IndiceVisualIndisponivelException($"o índice visual não abriu: {ex.Message}", ex);
        }
    }

    public string CaminhoDoBanco { get; }

    public static string CaminhoPadrao()
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Valvotra", "indice-visual.sqlite");

    /// <summary>A mesma chave do índice de texto: pasta + caminho relativo sem caixa.</summary>
    public static string RowKey(string folderId, string caminhoRelativo)
        => folderId + "::" + caminhoRelativo.ToLowerInvariant();

    /// <summary>O espaço dos vetores gravados; <c>null</c> enquanto nenhum vetor entrou.</summary>
    public string? EspacoDoIndice() => Meta("espaco");

    /// <summary>Muda a cada escrita ou remoção: ordem guardada com outra marca está velha.</summary>
    public string? MarcaDeConteudo() => Meta("marca") ?? "0";

    public int ContarIndexadas()
    {
        using (_trava.EnterScope())
        {
            using var c = Comando("SELECT COUNT(*) FROM foto WHERE estado = $e AND vetor IS NOT NULL");
            c.Parameters.AddWithValue("$e", (int)EstadoVisual.Disponivel);
            return Convert.ToInt32(c.ExecuteScalar());
        }
    }

    public LinhaVisual? Linha(string rowKey)
    {
        using (_trava.EnterScope())
        {
            using var c = Comando("SELECT row_key, folder_id, caminho, estado, modificado_em, tamanho FROM foto WHERE row_key = $k");
            c.Parameters.AddWithValue("$k", rowKey);
            using var r = c.ExecuteReader();
            return r.Read()
                ? new LinhaVisual(r.GetString(0), r.GetString(1), r.GetString(2), (EstadoVisual)r.GetInt32(3), r.GetInt64(4), r.GetInt64(5))
                : null;
        }
    }

    /// <summary>As linhas de uma pasta, por rowKey.</summary>
    internal Dictionary<string, LinhaVisual> LinhasDaPasta(string folderId)
    {
        // Keys are row_key values, already lowercased by RowKey, so ordinal comparison matches
        // what the indexer builds.
        var linhas = new Dictionary<string, LinhaVisual>(StringComparer.Ordinal);
        using (_trava.EnterScope())
        {
            using var c = Comando("SELECT row_key, folder_id, caminho, estado, modificado_em, tamanho FROM foto WHERE folder_id = $f");
            c.Parameters.AddWithValue("$f", folderId);
            using var r = c.ExecuteReader();
            while (r.Read())
                linhas[r.GetString(0)] = new LinhaVisual(r.GetString(0), r.GetString(1), r.GetString(2),
                    (EstadoVisual)r.GetInt32(3), r.GetInt64(4), r.GetInt64(5));
        }
        return linhas;
    }

    /// <summary>
    /// Visita cada foto com vetor disponível: <c>(rowKey, folderId, caminho, vetor)</c>.
    /// <paramref name="apenasPastas"/> nulo percorre o banco inteiro.
    /// </summary>
    public void Percorrer(IReadOnlyCollection<string>? apenasPastas, Action<string, string, string, float[]> visitar)
    {
        using (_trava.EnterScope())
        {
            // Folder filtering happens in C#, so every available row is read even when
            // apenasPastas is set.
            using var c = Comando("SELECT row_key, folder_id, caminho, vetor FROM foto WHERE estado = $e AND vetor IS NOT NULL");
            c.Parameters.AddWithValue("$e", (int)EstadoVisual.Disponivel);
            using var r = c.ExecuteReader();
            while (r.Read())
            {
                var folderId = r.GetString(1);
                if (apenasPastas is not null && !apenasPastas.Contains(folderId)) continue;
                var bytes = (byte[])r.GetValue(3);
                // A blob of the wrong size is skipped without a visit.
                if (bytes.Length != EmbeddingVisual.TamanhoEmBytes) continue;
                visitar(r.GetString(0), folderId, r.GetString(2), EmbeddingVisual.DeBytes(bytes));
            }
        }
    }

    /// <summary>
    /// Grava o vetor da foto. O primeiro vetor fixa o espaço do índice; outro espaço é recusado.
    /// </summary>
    internal void GravarVetor(CandidatoVisual foto, float[] vetor, string espaco)
    {
        using (_trava.EnterScope())
        {
            // The space check and the insert share one transaction, so a refused vector leaves
            // nothing written.
            using var t = _conexao.BeginTransaction();
            var atual = MetaSemTrava("espaco", t);
            // The first vector ever stored fixes the index's space.
            if (atual is null) GravarMeta("espaco", espaco, t);
            else if (!string.Equals(atual, espaco, StringComparison.Ordinal))
                throw new EspacoDeEmbeddingIncompativelException(atual, espaco);
            Inserir(foto, EstadoVisual.Disponivel, EmbeddingVisual.ParaBytes(vetor), t);
            Carimbar(t);
            t.Commit();
        }
    }

    /// <summary>Marca a foto sem vetor (falhou ou não é suportada), para não tentar de novo até mudar.</summary>
    internal void GravarSemVetor(CandidatoVisual foto, EstadoVisual estado)
    {
        using (_trava.EnterScope())
        {
            using var t = _conexao.BeginTransaction();
            Inserir(foto, estado, null, t);
            Carimbar(t);
            t.Commit();
        }
    }

    /// <summary>Remove as linhas dadas; devolve quantas saíram.</summary>
    internal int Remover(IEnumerable<string> rowKeys)
    {
        // Deletes one key at a time and adds up the rows actually removed; unknown keys count
        // zero.
        int removidas = 0;
        using (_trava.EnterScope())
        {
            using var t = _conexao.BeginTransaction();
            foreach (var rowKey in rowKeys)
            {
                using var c = Comando("DELETE FROM foto WHERE row_key = $k", t);
                c.Parameters.AddWithValue("$k", rowKey);
                removidas += c.ExecuteNonQuery();
            }
            // The counter moves only if something was removed, so a call that matches nothing does
            // not make cached orderings stale.
            if (removidas > 0) Carimbar(t);
            t.Commit();
        }
        return removidas;
    }

    /// <summary>Apaga as linhas de toda pasta que não está na lista; devolve quantas saíram.</summary>
    public int RemoverPastasForaDaLista(IReadOnlyCollection<string> pastas)
    {
        using (_trava.EnterScope())
        {
            using var t = _conexao.BeginTransaction();
            var fora = new List<string>();
            // Collects the folder ids first and deletes afterward, once the reader's using block
            // has closed it.
            using (var c = Comando("SELECT DISTINCT folder_id FROM foto", t))
            using (var r = c.ExecuteReader())
                while (r.Read())
                    if (!pastas.Contains(r.GetString(0))) fora.Add(r.GetString(0));
            int removidas = 0;
            foreach (var folderId in fora)
            {
                using var c = Comando("DELETE FROM foto WHERE folder_id = $f", t);
                c.Parameters.AddWithValue("$f", folderId);
                removidas += c.ExecuteNonQuery();
            }
            if (removidas > 0) Carimbar(t);
            t.Commit();
            return removidas;
        }
    }

    public void Dispose() => _conexao.Dispose();

    /// <summary>
    /// Upsert on row_key; because the key is lowercased, a case-only rename updates the same row
    /// and caminho keeps the newest spelling.
    /// </summary>
    private void Inserir(CandidatoVisual foto, EstadoVisual estado, byte[]? vetor, SqliteTransaction t)
    {
        using var c = Comando("""
            INSERT INTO foto (row_key, folder_id, caminho, modificado_em, tamanho, estado, vetor)
            VALUES ($k, $f, $c, $m, $t, $e, $v)
            ON CONFLICT(row_key) DO UPDATE SET folder_id = $f, caminho = $c, modificado_em = $m,
                tamanho = $t, estado = $e, vetor = $v
            """, t);
        c.Parameters.AddWithValue("$k", RowKey(foto.FolderId, foto.CaminhoRelativo));
        c.Parameters.AddWithValue("$f", foto.FolderId);
        c.Parameters.AddWithValue("$c", foto.CaminhoRelativo);
        c.Parameters.AddWithValue("$m", foto.ModificadoEmUtc.Ticks);
        c.Parameters.AddWithValue("$t", foto.Tamanho);
        c.Parameters.AddWithValue("$e", (int)estado);
        c.Parameters.AddWithValue("$v", (object?)vetor ?? DBNull.Value);
        c.ExecuteNonQuery();
    }

    /// <summary>
    /// Reads and increments the counter inside the caller's transaction; a missing or unparsable
    /// value counts as 0, so the first write stores "1".
    /// </summary>
    private void Carimbar(SqliteTransaction t)
    {
        long marca = long.TryParse(MetaSemTrava("marca", t), out var m) ? m : 0;
        GravarMeta("marca", (marca + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), t);
    }

    private string? Meta(string chave)
    {
        using (_trava.EnterScope()) return MetaSemTrava(chave, null);
    }

    private string? MetaSemTrava(string chave, SqliteTransaction? t)
    {
        using var c = Comando("SELECT valor FROM meta WHERE chave = $c", t);
        c.Parameters.AddWithValue("$c", chave);
        // Null when the key has no row.
        return c.ExecuteScalar() as string;
    }

    private void GravarMeta(string chave, string valor, SqliteTransaction t)
    {
        using var c = Comando("INSERT INTO meta (chave, valor) VALUES ($c, $v) ON CONFLICT(chave) DO UPDATE SET valor = $v", t);
        c.Parameters.AddWithValue("$c", chave);
        c.Parameters.AddWithValue("$v", valor);
        c.ExecuteNonQuery();
    }

    /// <summary>
    /// Commands carry the transaction because Microsoft.Data.Sqlite refuses a command without it
    /// while the connection has one pending.
    /// </summary>
    private SqliteCommand Comando(string sql, SqliteTransaction? t = null)
    {
        var c = _conexao.CreateCommand();
        c.CommandText = sql;
        c.Transaction = t;
        return c;
    }

    private void Executar(string sql)
    {
        using var c = Comando(sql);
        c.ExecuteNonQuery();
    }
}
