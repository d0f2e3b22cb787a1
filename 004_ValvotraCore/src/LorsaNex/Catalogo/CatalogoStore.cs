/*
 * Opens one read-write SQLite connection to the catalog file, creating its folder and the file if
 * needed. The constructor sets a busy timeout and WAL, ensures every table exists and then reads
 * the catalog's generation once. Other catalog classes issue their SQL through Comando and
 * Transacao on this same connection, so the instance owns it until Dispose. A new file gets a
 * random generation, while an existing file keeps the one already stored.
 */
using Microsoft.Data.Sqlite;

namespace LorsaNex.Catalogo;

/// <summary>
/// O banco do catálogo (<c>catalogo.sqlite</c>, ao lado do <c>index.sqlite</c>).
///
/// Guarda as duas metades do catálogo: o histórico de versões que este computador
/// serve aos pareados (<see cref="RegistroDeAlteracoes"/>) e os itens que os
/// pareados mandaram (<see cref="AplicadorDeDeltas"/>, <c>BuscaNoCatalogo</c>).
/// Agent e janela abrem o mesmo arquivo; o WAL deixa os dois conviverem.
/// </summary>
internal sealed class CatalogoStore : IDisposable
{
    /// <summary>
    /// Every command and transaction created by this instance runs on this single connection.
    /// </summary>
    private readonly SqliteConnection _conexao;

    internal CatalogoStore(string caminho)
    {
        Caminho = caminho;
        var pasta = Path.GetDirectoryName(caminho);
        // An in-memory database or a bare file name has no folder to create.
        if (!string.IsNullOrEmpty(pasta) && caminho != ":memory:")
        {
            Directory.CreateDirectory(pasta);
        }

        _conexao = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = caminho,
            Mode = SqliteOpenMode.ReadWriteCreate,
        }.ToString());
        _conexao.Open();
        // Set before the journal-mode switch so that switch, like later statements, waits up to 5
        // s for a lock held by the other process.
        Executar("PRAGMA busy_timeout = 5000;");
        // WAL lets the agent and the window read while one of them writes to the same file.
        Executar("PRAGMA journal_mode = WAL;");
        CriarSchema();
        // The schema step guarantees the id 1 row, so the empty-string fallback applies only if
        // that row cannot be read.
        Geracao = Escalar("SELECT geracao FROM catalogo_versao WHERE id = 1;") ?? "";
    }

    /// <summary>O catálogo deste computador, na pasta do índice.</summary>
    internal static string CaminhoPadrao() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Valvotra",
        "catalogo.sqlite");

    internal string Caminho { get; }

    /// <summary>A identidade deste catálogo: muda só quando o banco nasce de novo.</summary>
    internal string Geracao { get; }

    /// <summary>
    /// When a transaction is open, commands must be given it here, because Microsoft.Data.Sqlite
    /// rejects a command whose Transaction does not match the connection's pending one.
    /// </summary>
    internal SqliteCommand Comando(string sql, SqliteTransaction? transacao = null)
    {
        var comando = _conexao.CreateCommand();
        comando.CommandText = sql;
        comando.Transaction = transacao;
        return comando;
    }

    internal SqliteTransaction Transacao() => _conexao.BeginTransaction();

    internal string? Escalar(string sql)
    {
        using var comando = Comando(sql);
        // Converted with the invariant culture, so an integer such as 42 comes back as "42"; no
        // row or NULL gives null.
        return comando.ExecuteScalar() is { } valor and not DBNull
            ? Convert.ToString(valor, System.Globalization.CultureInfo.InvariantCulture)
            : null;
    }

    /// <summary>
    /// Closes the shared connection; commands taken from Comando cannot run after this.
    /// </summary>
    public void Dispose() => _conexao.Dispose();

    private void Executar(string sql)
    {
        using var comando = Comando(sql);
        comando.ExecuteNonQuery();
    }

    private void CriarSchema()
    {
        // Every statement uses IF NOT EXISTS, so this runs on every open without touching existing
        // data. conteudo_remoto is a full-text table that strips diacritics, and
        // conteudo_remoto_chave ties each of its rows to a peer and RowKey.
        Executar("""
            CREATE TABLE IF NOT EXISTS catalogo_versao (
                id INTEGER PRIMARY KEY CHECK (id = 1),
                versao INTEGER NOT NULL,
                geracao TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS catalogo_lote (
                versao INTEGER PRIMARY KEY,
                criado_em INTEGER NOT NULL,
                quantidade INTEGER NOT NULL);
            CREATE TABLE IF NOT EXISTS catalogo_alteracao (
                versao INTEGER NOT NULL,
                sequencia INTEGER NOT NULL,
                operacao TEXT NOT NULL,
                row_key TEXT NOT NULL,
                titulo TEXT NOT NULL,
                caminho TEXT NOT NULL,
                assinatura TEXT,
                origem TEXT NOT NULL DEFAULT '',
                localizacao_id TEXT NOT NULL DEFAULT '',
                localizacao_nome TEXT NOT NULL DEFAULT '',
                tamanho INTEGER NOT NULL DEFAULT 0,
                modificado_em INTEGER NOT NULL DEFAULT 0,
                corpo INTEGER NOT NULL DEFAULT 0,
                PRIMARY KEY (versao, sequencia));
            CREATE INDEX IF NOT EXISTS idx_catalogo_alteracao_row_key ON catalogo_alteracao(row_key);
            CREATE TABLE IF NOT EXISTS par_confirmado (
                valvotra_id TEXT PRIMARY KEY,
                tenho_ate INTEGER NOT NULL,
                visto_em INTEGER NOT NULL);
            CREATE TABLE IF NOT EXISTS catalogo_par (
                valvotra_id TEXT PRIMARY KEY,
                versao_recebida INTEGER NOT NULL,
                sincronizado_em INTEGER NOT NULL,
                geracao TEXT NOT NULL DEFAULT '');
            CREATE TABLE IF NOT EXISTS item_remoto (
                valvotra_id TEXT NOT NULL,
                row_key TEXT NOT NULL,
                titulo TEXT NOT NULL,
                titulo_dobrado TEXT NOT NULL DEFAULT '',
                caminho TEXT NOT NULL,
                assinatura TEXT,
                origem TEXT NOT NULL DEFAULT '',
                localizacao_id TEXT NOT NULL DEFAULT '',
                localizacao_nome TEXT NOT NULL DEFAULT '',
                tamanho INTEGER NOT NULL DEFAULT 0,
                modificado_em INTEGER NOT NULL DEFAULT 0,
                UNIQUE (valvotra_id, row_key));
            CREATE VIRTUAL TABLE IF NOT EXISTS conteudo_remoto USING fts5(
                valvotra_id UNINDEXED, row_key UNINDEXED, corpo,
                tokenize = 'unicode61 remove_diacritics 1');
            CREATE TABLE IF NOT EXISTS conteudo_remoto_chave (
                fts_rowid INTEGER PRIMARY KEY,
                valvotra_id TEXT NOT NULL,
                row_key TEXT NOT NULL,
                UNIQUE (valvotra_id, row_key));
            """);
        // The CHECK on id allows only one row, and OR IGNORE keeps an existing row. The version
        // therefore starts at 0 and the generation changes only when the file is created anew.
        using var geracao = Comando(
            "INSERT OR IGNORE INTO catalogo_versao (id, versao, geracao) VALUES (1, 0, $g);");
        // Format "N" is the 32 hex digits with no hyphens.
        geracao.Parameters.AddWithValue("$g", Guid.NewGuid().ToString("N"));
        geracao.ExecuteNonQuery();
    }
}
