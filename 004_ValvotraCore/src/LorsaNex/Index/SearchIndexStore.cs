/*
 * Keeps a SQLite catalog of indexed folders, their files and an FTS5 table of file bodies, and
 * answers name and content searches over it. A writable instance builds and migrates the schema
 * when it opens. A read-only instance only checks that the file exists and that its user_version
 * is not newer than this code's. A folder sync calls BeginBatchSync, then AppendBatch any number
 * of times, then FinishBatchSync, which deletes the folder's rows whose keys were not staged in
 * the connection-local sync_batch table. The single-file and removal calls each run in one
 * transaction and, when AoAlterar is set, report the affected rows after the commit. BuscarLote
 * pages results in two phases, name matches first and content matches after, and carries its
 * keyset position and already-delivered keys in a cursor.
 */
using Microsoft.Data.Sqlite;
using SQLitePCL;
using LorsaNex.Catalogo;
using LorsaNex.Relay;
using LorsaNex.Walking;

namespace LorsaNex.Index;

/// <summary>
/// Owns one SqliteConnection for its whole lifetime, and Dispose closes it. The cache in
/// _pastasDescritas is never cleared, so the first description read for a folder id is the one
/// reported from then on.
/// </summary>
internal sealed class SearchIndexStore : IDisposable
{
	/// <summary>
	/// One page returned by BuscarLote: the hits, plus the cursor for the next page, or null when
	/// this page is the last.
	/// </summary>
	internal sealed record LoteDaBusca(IReadOnlyList<SearchHit> Itens, CursorDaBusca? Proximo);

	// Estado do keyset. `Impressao` está na tupla: o índice pode mudar entre lotes,
	// e a posição só vale contra a mesma impressão.
	internal sealed record CursorDaBusca(
		bool NoConteudo,
		string? Titulo,
		string? Chave,
		double Nota,
		long Linha,
		bool TemPosicao,
		string Impressao,
		HashSet<string> Vistos);

	private const int SchemaVersion = 2;
	internal const int RevisaoAditivaDoExplorar = 3;

	/// <summary>
	/// Every command runs on this one connection. A command built without a transaction runs in
	/// autocommit.
	/// </summary>
	private readonly SqliteConnection _connection;
	/// Falso onde o schema nunca ganhou as colunas do Explorar: o UPSERT cai no SQL
	/// sem `tamanho` e `modificado_em`.
	private bool _colunasDoExplorar;

	/// <summary>
	/// Files per transaction in AppendBatch. For example, 2,500 files become three WriteBatch calls
	/// of 1,000, 1,000 and 500 files.
	/// </summary>
	private const int BatchSize = 1000;
	/// <summary>
	/// How long SQLite keeps retrying a locked database before it returns a busy error.
	/// </summary>
	private const int BusyTimeoutMilliseconds = 5_000;
	/// <summary>
	/// Default command timeout, in seconds, set through the connection string.
	/// </summary>
	private const int CommandTimeoutSeconds = 15;
	/// <summary>
	/// The most row keys bound into one IN (...) list. For example, 2,000 keys run as three queries
	/// of 900, 900 and 200 keys.
	/// </summary>
	private const int SignatureQuerySize = 900;

	// Abaixo disto a palavra da consulta casa só por inteiro: "o" como prefixo
	// casaria com metade do português.
	internal const int MinimoParaPrefixo = 3;

	/// <summary>
	/// Opens the catalog for writing, or creates it, at the default path when no path is given.
	/// </summary>
	internal SearchIndexStore(string? databasePath = null)
		: this(databasePath, readOnly: false) { }

	/// Catálogo aberto em SOMENTE LEITURA; falha se o índice ainda não existe ou se
	/// está num schema mais novo que este programa.
	internal static SearchIndexStore OpenForReading(string? databasePath = null)
		=> new(databasePath, readOnly: true);

	/// <summary>
	/// Both modes share the setup up to the busy timeout. Only the writer then switches to WAL,
	/// builds and migrates the schema, and adds the Explorar columns. The read-only path returns
	/// early, so _colunasDoExplorar stays false there.
	/// </summary>
	private SearchIndexStore(string? databasePath, bool readOnly)
	{
		DatabasePath = databasePath ?? DefaultDatabasePath();

		// Checked before opening because ReadOnly mode cannot create the file. A missing index
		// therefore becomes the typed IndexMissing error rather than a SqliteException.
		if (readOnly && !File.Exists(DatabasePath))
		{
			throw new IndexUnavailableException(
				IndexUnavailableReason.IndexMissing,
				$"O índice ainda não existe neste computador: {DatabasePath}");
		}

		var directory = Path.GetDirectoryName(DatabasePath);

		// Only the writer creates the parent directory. A bare file name has no directory and
		// skips this step.
		if (!readOnly && !string.IsNullOrEmpty(directory))
		{
			Directory.CreateDirectory(directory);
		}

		var builder = new SqliteConnectionStringBuilder
		{
			DataSource = DatabasePath,
			Mode = readOnly ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWriteCreate,
			DefaultTimeout = CommandTimeoutSeconds,
		};

		_connection = new SqliteConnection(builder.ToString());
		_connection.Open();
		// Set per connection, so a writer holding the lock makes this connection wait up to five
		// seconds instead of failing at once.
		Execute($"PRAGMA busy_timeout = {BusyTimeoutMilliseconds};");

		if (readOnly)
		{
			// Só a edição que escreve carimba o schema. Um catálogo mais novo que este
			// programa é uma atualização pendente.
			var version = SchemaVersionInDatabase;
			// An older version or zero is accepted without any migration. Code that reads newer
			// columns, such as PastaDescrita and Folders, checks first that the column exists.
			if (version > SchemaVersion)
			{
				throw new IndexUnavailableException(
					IndexUnavailableReason.SchemaMismatch,
					$"O índice está no schema {version} e este programa entende o {SchemaVersion}. "
					+ "Atualize o Valvotra neste computador.");
			}

			return;
		}

		// WAL lets other connections keep reading while this one writes. The journal mode is
		// stored in the database file itself.
		Execute("PRAGMA journal_mode = WAL;");
		Execute("PRAGMA synchronous = NORMAL;");

		// The order matters: the tables must exist before MigrateSchema inspects folders and
		// before the Explorar ALTERs touch indexed_files.
		CreateSchemaIfNeeded();
		MigrateSchema();
		_colunasDoExplorar = GarantirColunasDoExplorar();
	}

	internal string DatabasePath { get; }

	/// <summary>
	/// Change listener, called synchronously after each commit, once per affected row. When it is
	/// null, every extra SELECT that only feeds the report is skipped.
	/// </summary>
	internal Action<AlteracaoDoCatalogo>? AoAlterar { get; set; }

	/// <summary>
	/// ReadHit consults this policy to drop protected paths from every kind of search result.
	/// </summary>
	internal PathPolicy Politica { get; set; } = PathPolicy.Default;

	/// <summary>
	/// A lock object handed to callers that coordinate their use of this store. The store's own
	/// methods do not acquire it.
	/// </summary>
	internal Lock Gate { get; } = new();

	private void Relatar(OperacaoDoCatalogo operacao, string folderId, string rowKey, string titulo, string caminho, string? assinatura, long tamanho = 0, long modificadoEm = 0, EstadoDoCorpo corpo = EstadoDoCorpo.NaoMudou)
	{
		// Read into a local once, so the null check and the call use the same delegate.
		var aoAlterar = AoAlterar;
		if (aoAlterar is null)
		{
			return;
		}

		var (origem, pasta) = PastaDescrita(folderId);
		aoAlterar(new AlteracaoDoCatalogo(operacao, rowKey, titulo, caminho, assinatura, origem, folderId, pasta, tamanho, modificadoEm, corpo));
	}

	// Origem e nome de exibição de cada raiz, em cache: a consulta roda uma vez por
	// raiz. Catálogo sem a coluna `origin` recebe valores vazios.
	private readonly Dictionary<string, (string Origem, string Pasta)> _pastasDescritas = [];

	/// <summary>
	/// A folder id with no row caches ("", "") as well. Because the cache is checked first, a
	/// folder deleted later still reports its cached origin and name.
	/// </summary>
	private (string Origem, string Pasta) PastaDescrita(string folderId)
	{
		if (_pastasDescritas.TryGetValue(folderId, out var cache))
		{
			return cache;
		}

		var descrita = ("", "");
		// Checked on every cache miss, because a catalog opened read-only may be on an older
		// schema that lacks origin.
		if (ColumnExists("folders", "origin"))
		{
			using var command = Command("SELECT origin, display_name FROM folders WHERE id = $id;");
			command.Parameters.AddWithValue("$id", folderId);
			using var reader = command.ExecuteReader();
			if (reader.Read())
			{
				descrita = (reader.GetString(0), reader.GetString(1));
			}
		}

		_pastasDescritas[folderId] = descrita;
		return descrita;
	}

	/// <summary>
	/// Falls back to a fixed placeholder text when the query yields null.
	/// </summary>
	internal string SqliteVersion => Scalar("SELECT sqlite_version();") ?? "desconhecida";

	internal int SchemaVersionInDatabase
	{
		get
		{
			// A failed parse leaves version at 0, which counts as older than any schema.
			_ = int.TryParse(Scalar("PRAGMA user_version;"), out var version);
			return version;
		}
	}

	/// <summary>
	/// A failed CREATE means the FTS5 module is missing. Otherwise an accented word is inserted and
	/// must match its unaccented spelling, which shows that remove_diacritics works.
	/// </summary>
	internal Fts5Probe ProbeFts5()
	{
		try
		{
			Execute("CREATE VIRTUAL TABLE temp.fts5_probe USING fts5(body, tokenize = 'unicode61 remove_diacritics 1');");
		}
		catch (SqliteException)
		{
			return new Fts5Probe(Available: false, Works: false);
		}

		try
		{
			Execute("INSERT INTO temp.fts5_probe(body) VALUES ('Instalação do Valvotra');");
			// Scalar turns count(*) into text, so exactly one matching row compares equal to "1".
			var works = Scalar("SELECT count(*) FROM temp.fts5_probe WHERE fts5_probe MATCH '\"instalacao\"';") == "1";
			return new Fts5Probe(Available: true, Works: works);
		}
		finally
		{
			// Runs whether the check passes, fails or throws, so a later probe can create the
			// table again.
			Execute("DROP TABLE temp.fts5_probe;");
		}
	}

	/// <summary>
	/// Lists only main-database tables, so the temp table sync_batch never appears. The FTS5 shadow
	/// tables of file_contents do appear.
	/// </summary>
	internal IReadOnlyList<string> TableNames()
	{
		var names = new List<string>();

		using var command = _connection.CreateCommand();
		command.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY name;";
		using var reader = command.ExecuteReader();
		while (reader.Read())
		{
			names.Add(reader.GetString(0));
		}

		return names;
	}

	/// <summary>
	/// Looks the folder up by its lower-cased normalized path, so "C:\Docs\" and "c:\docs" both use
	/// the key "c:\docs" and share one id. An existing row gets its display name and path rewritten
	/// to the latest spelling; otherwise a new GUID row is inserted. Both branches run in one
	/// transaction.
	/// </summary>
	internal string EnsureFolder(string absolutePath)
	{
		var normalized = NormalizeFolderPath(absolutePath);
		var pathKey = normalized.ToLowerInvariant();
		var displayName = Path.GetFileName(normalized);
		// A drive root such as "C:\" has an empty file name, so the whole normalized path becomes
		// the display name.
		if (displayName.Length == 0)
		{
			displayName = normalized;
		}

		using var transaction = _connection.BeginTransaction();

		string? existingId;
		using (var lookup = Command("SELECT id FROM folders WHERE path_key = $path_key;", transaction))
		{
			lookup.Parameters.AddWithValue("$path_key", pathKey);
			existingId = lookup.ExecuteScalar() as string;
		}

		if (existingId is not null)
		{
			using var update = Command(
				"UPDATE folders SET display_name = $display_name, absolute_path = $absolute_path\n"
				+ "WHERE path_key = $path_key;",
				transaction);
			update.Parameters.AddWithValue("$display_name", displayName);
			update.Parameters.AddWithValue("$absolute_path", normalized);
			update.Parameters.AddWithValue("$path_key", pathKey);
			update.ExecuteNonQuery();
			transaction.Commit();
			return existingId;
		}

		var id = Guid.NewGuid().ToString();

		using var insert = Command(
			"INSERT INTO folders (id, display_name, absolute_path, path_key, date_added)\n"
			+ "VALUES ($id, $display_name, $absolute_path, $path_key, $date_added);",
			transaction);
		insert.Parameters.AddWithValue("$id", id);
		insert.Parameters.AddWithValue("$display_name", displayName);
		insert.Parameters.AddWithValue("$absolute_path", normalized);
		insert.Parameters.AddWithValue("$path_key", pathKey);
		// Stored as text through the provider, and read back in Folders with
		// GetFieldValue<DateTimeOffset>.
		insert.Parameters.AddWithValue("$date_added", DateTimeOffset.UtcNow);
		insert.ExecuteNonQuery();
		transaction.Commit();
		return id;
	}

	/// <summary>
	/// Only the relative path is lower-cased; the folder id keeps its case. For example, folder
	/// "ab12" and path "Docs/Nota.TXT" give "ab12::docs/nota.txt". Keys are therefore
	/// case-insensitive within a folder, and the '/' separators let RemoveSubtree select a subtree
	/// as a key range.
	/// </summary>
	internal static string RowKey(string folderId, string relativePath)
		=> folderId + "::" + relativePath.ToLowerInvariant();

	/// <summary>
	/// Clears any keys left staged for this folder, so the next FinishBatchSync judges only the
	/// files appended in this round.
	/// </summary>
	internal void BeginBatchSync(string folderId)
	{
		using var transaction = _connection.BeginTransaction();
		DeleteBatchRowKeys(folderId, transaction);
		transaction.Commit();
	}

	/// <summary>
	/// Each chunk of BatchSize files is its own transaction. A failure partway through the list
	/// leaves the earlier chunks committed and staged.
	/// </summary>
	internal void AppendBatch(string folderId, IReadOnlyList<DiscoveredFile> files)
	{
		for (var start = 0; start < files.Count; start += BatchSize)
		{
			WriteBatch(folderId, files, start, Math.Min(start + BatchSize, files.Count));
		}
	}

	/// <summary>
	/// Returns the number of indexed_files rows deleted. If no AppendBatch ran since
	/// BeginBatchSync, every row of the folder counts as unseen and is removed.
	/// </summary>
	internal int FinishBatchSync(string folderId)
	{
		using var transaction = _connection.BeginTransaction();

		// Relatório do catálogo tem que sair ANTES do DELETE — o título e o caminho
		// não existem mais depois dele. Com o relatório desligado o SELECT de antes
		// não roda.
		var linhas = LinhasQueVaoSair(
			"SELECT row_key, title, relative_path FROM indexed_files\n"
			+ "WHERE folder_id = $folder_id\n"
			+ "  AND row_key NOT IN (SELECT row_key FROM sync_batch WHERE folder_id = $folder_id);",
			transaction,
			comando =>
			{
				comando.Parameters.AddWithValue("$folder_id", folderId);
			});

		int removed;
		using (var delete = Command(
			"DELETE FROM indexed_files\n"
			+ "WHERE folder_id = $folder_id\n"
			+ "  AND row_key NOT IN (SELECT row_key FROM sync_batch WHERE folder_id = $folder_id);",
			transaction))
		{
			delete.Parameters.AddWithValue("$folder_id", folderId);
			removed = delete.ExecuteNonQuery();
		}

		// The staged keys are cleared inside the same transaction, so a rollback restores both the
		// deleted rows and the staging.
		DeleteBatchRowKeys(folderId, transaction);

		// This cleanup covers all folders, not just this one. file_contents has no folder_id, so
		// orphan bodies are found by having no indexed_files row.
		using (var deleteContent = Command(
			"DELETE FROM file_contents WHERE row_key NOT IN (SELECT row_key FROM indexed_files);",
			transaction))
		{
			deleteContent.ExecuteNonQuery();
		}

		transaction.Commit();
		// Reported only after the commit, so listeners never hear of deletes that were rolled
		// back.
		RelatarSaidas(folderId, linhas);
		return removed;
	}

	/// <summary>
	/// Only rows that already have a stored signature appear, each mapped from its row key to that
	/// signature.
	/// </summary>
	internal Dictionary<string, string> ContentSignatures(string folderId)
	{
		var signatures = new Dictionary<string, string>(StringComparer.Ordinal);

		using var command = Command(
			"SELECT row_key, content_signature FROM indexed_files\n"
			+ "WHERE folder_id = $folder_id AND content_signature IS NOT NULL;");
		command.Parameters.AddWithValue("$folder_id", folderId);
		using var reader = command.ExecuteReader();
		while (reader.Read())
		{
			signatures[reader.GetString(0)] = reader.GetString(1);
		}

		return signatures;
	}

	/// <summary>
	/// Gives the same result, limited to the given keys. Parameter names use the absolute index, so
	/// the second chunk binds $k900 to $k1799. An empty list runs no query and returns an empty
	/// map.
	/// </summary>
	internal Dictionary<string, string> ContentSignatures(string folderId, IReadOnlyList<string> rowKeys)
	{
		var signatures = new Dictionary<string, string>(StringComparer.Ordinal);

		for (var start = 0; start < rowKeys.Count; start += SignatureQuerySize)
		{
			var end = Math.Min(start + SignatureQuerySize, rowKeys.Count);
			var parameters = string.Join(',', Enumerable.Range(start, end - start).Select(i => "$k" + i));

			using var command = Command(
				"SELECT row_key, content_signature FROM indexed_files\n"
				+ "WHERE folder_id = $folder_id\n"
				+ "  AND content_signature IS NOT NULL\n"
				+ "  AND row_key IN (" + parameters + ");");
			command.Parameters.AddWithValue("$folder_id", folderId);
			for (var i = start; i < end; i++)
			{
				command.Parameters.AddWithValue("$k" + i, rowKeys[i]);
			}

			using var reader = command.ExecuteReader();
			while (reader.Read())
			{
				signatures[reader.GetString(0)] = reader.GetString(1);
			}
		}

		return signatures;
	}

	/// <summary>
	/// Inserts or updates one file row and keeps any stored content_signature. It reports Alterado
	/// when the key already existed and Adicionado otherwise. The existence check runs only when
	/// there is a listener, inside the same transaction as the write.
	/// </summary>
	internal void UpsertFile(string folderId, DiscoveredFile file)
	{
		using var transaction = _connection.BeginTransaction();
		var jaExistia = AoAlterar is not null && LinhaExiste(RowKey(folderId, file.RelativePath), transaction);

		using var command = Command(SqlDoUpsert(), transaction);
		command.Parameters.AddWithValue("$row_key", RowKey(folderId, file.RelativePath));
		command.Parameters.AddWithValue("$folder_id", folderId);
		command.Parameters.AddWithValue("$title", file.Title);
		command.Parameters.AddWithValue("$relative_path", file.RelativePath);
		if (_colunasDoExplorar)
		{
			// With no modification time, both values are written as NULL, and the ON CONFLICT
			// clause keeps the values already stored.
			var (tamanho, modificadoEm) = MetadadosDoExplorar(file);
			command.Parameters.AddWithValue("$tamanho", tamanho);
			command.Parameters.AddWithValue("$modificado_em", modificadoEm);
		}

		command.ExecuteNonQuery();
		transaction.Commit();

		Relatar(
			jaExistia ? OperacaoDoCatalogo.Alterado : OperacaoDoCatalogo.Adicionado,
			folderId,
			RowKey(folderId, file.RelativePath),
			file.Title,
			file.RelativePath,
			file.Signature,
			file.Tamanho,
			file.ModificadoEm);
	}

	/// <summary>
	/// Finds a row by its key alone. The transaction must be passed because a transaction is open
	/// on the connection.
	/// </summary>
	private bool LinhaExiste(string rowKey, SqliteTransaction transaction)
	{
		using var exists = Command("SELECT 1 FROM indexed_files WHERE row_key = $row_key;", transaction);
		exists.Parameters.AddWithValue("$row_key", rowKey);
		return exists.ExecuteScalar() is not null;
	}

	/// <summary>
	/// The caller's SELECT must return row_key, title and relative_path in that order. Without a
	/// listener the query never runs and the list stays empty.
	/// </summary>
	private List<(string RowKey, string Titulo, string Caminho)> LinhasQueVaoSair(string selecao, SqliteTransaction transaction, Action<SqliteCommand> parametros)
	{
		var linhas = new List<(string, string, string)>();
		if (AoAlterar is null)
		{
			return linhas;
		}

		using var command = Command(selecao, transaction);
		parametros(command);
		using var reader = command.ExecuteReader();
		while (reader.Read())
		{
			linhas.Add((reader.GetString(0), reader.GetString(1), reader.GetString(2)));
		}

		return linhas;
	}

	/// <summary>
	/// Skips the report only when there was no earlier content and the body was not replaced. So
	/// IndexContent on a new row reports Adicionado, MarkContentIndexed on a new row reports
	/// nothing, and either call reports Alterado when content existed before. The title comes from
	/// the file name of relativePath, not from the stored title.
	/// </summary>
	private void RelatarConteudo(bool hadPreviousContent, string folderId, string rowKey, string relativePath, string signature, long tamanho, long modificadoEm, EstadoDoCorpo corpo = EstadoDoCorpo.Substituido)
	{
		if (!hadPreviousContent && corpo is not EstadoDoCorpo.Substituido)
		{
			return;
		}

		Relatar(
			hadPreviousContent ? OperacaoDoCatalogo.Alterado : OperacaoDoCatalogo.Adicionado,
			folderId,
			rowKey,
			Path.GetFileName(relativePath),
			relativePath,
			signature,
			tamanho,
			modificadoEm,
			corpo);
	}

	/// <summary>
	/// Removal reports carry no signature, and their size, time and body state keep the defaults.
	/// </summary>
	private void RelatarSaidas(string folderId, List<(string RowKey, string Titulo, string Caminho)> linhas)
	{
		foreach (var (rowKey, titulo, caminho) in linhas)
		{
			Relatar(OperacaoDoCatalogo.Removido, folderId, rowKey, titulo, caminho, null);
		}
	}

	/// <summary>
	/// Returns null both when the row is missing and when it exists without a signature.
	/// </summary>
	internal string? ContentSignature(string folderId, string relativePath)
	{
		using var command = Command("SELECT content_signature FROM indexed_files WHERE row_key = $row_key;");
		command.Parameters.AddWithValue("$row_key", RowKey(folderId, relativePath));
		return command.ExecuteScalar() as string;
	}

	/// Remove UMA linha. Entrada fora do índice devolve false.
	internal bool RemoveFile(string folderId, string relativePath)
	{
		var rowKey = RowKey(folderId, relativePath);

		using var transaction = _connection.BeginTransaction();
		bool existia;
		using (var existing = Command(
			"SELECT content_signature FROM indexed_files WHERE row_key = $row_key;",
			transaction))
		{
			existing.Parameters.AddWithValue("$row_key", rowKey);
			// ExecuteScalar returns null when no row exists and DBNull when the row exists with a
			// NULL signature. So null means the row is absent, and any string means content was
			// indexed.
			var signature = existing.ExecuteScalar();
			if (signature is null)
			{
				// On this path the commit only ends a transaction that changed nothing.
				transaction.Commit();
				return false;
			}

			existia = signature is not DBNull;
		}

		var linhas = LinhasQueVaoSair(
			"SELECT row_key, title, relative_path FROM indexed_files WHERE row_key = $row_key;",
			transaction,
			comando => comando.Parameters.AddWithValue("$row_key", rowKey));

		using (var delete = Command("DELETE FROM indexed_files WHERE row_key = $row_key;", transaction))
		{
			delete.Parameters.AddWithValue("$row_key", rowKey);
			delete.ExecuteNonQuery();
		}

		// The body is deleted only when a signature was stored, since IndexContent writes the body
		// and the signature together.
		if (existia)
		{
			DeleteContent(rowKey, transaction);
		}

		transaction.Commit();
		RelatarSaidas(folderId, linhas);
		return true;
	}

	/// Remove a linha da própria pasta e TUDO que está embaixo dela, numa transação
	/// só. Sem isto um rename de pasta deixa os filhos apontando para o caminho que
	/// não existe mais.
	internal int RemoveSubtree(string folderId, string relativePath)
	{
		// For example, exact "ab12::docs" gives lower "ab12::docs/" and upper "ab12::docs0". This
		// takes in "ab12::docs/a/b.txt" but not "ab12::docs2/x" or "ab12::docsx", because the text
		// comparison is binary.
		var exact = RowKey(folderId, relativePath);
		var lower = exact + "/";
		var upper = exact + "0"; // um caractere acima de '/'

		using var transaction = _connection.BeginTransaction();

		bool comAssinatura;
		// Counts the rows in the range that have a signature, so the global sweep of orphan bodies
		// runs only when one of them could have had a body.
		using (var probe = Command(
			"SELECT count(*) FROM indexed_files\n"
			+ "WHERE folder_id = $folder_id\n"
			+ "  AND content_signature IS NOT NULL\n"
			+ "  AND (row_key = $exact OR (row_key >= $lower AND row_key < $upper));",
			transaction))
		{
			probe.Parameters.AddWithValue("$folder_id", folderId);
			probe.Parameters.AddWithValue("$exact", exact);
			probe.Parameters.AddWithValue("$lower", lower);
			probe.Parameters.AddWithValue("$upper", upper);
			// count(*) always yields one row, so the scalar is never null here.
			comAssinatura = (long)probe.ExecuteScalar()! > 0;
		}

		var linhas = LinhasQueVaoSair(
			"SELECT row_key, title, relative_path FROM indexed_files\n"
			+ "WHERE folder_id = $folder_id\n"
			+ "  AND (row_key = $exact OR (row_key >= $lower AND row_key < $upper));",
			transaction,
			comando =>
			{
				comando.Parameters.AddWithValue("$folder_id", folderId);
				comando.Parameters.AddWithValue("$exact", exact);
				comando.Parameters.AddWithValue("$lower", lower);
				comando.Parameters.AddWithValue("$upper", upper);
			});

		int removed;
		using (var command = Command(
			"DELETE FROM indexed_files\n"
			+ "WHERE folder_id = $folder_id\n"
			+ "  AND (row_key = $exact OR (row_key >= $lower AND row_key < $upper));",
			transaction))
		{
			command.Parameters.AddWithValue("$folder_id", folderId);
			command.Parameters.AddWithValue("$exact", exact);
			command.Parameters.AddWithValue("$lower", lower);
			command.Parameters.AddWithValue("$upper", upper);
			removed = command.ExecuteNonQuery();
		}

		if (comAssinatura)
		{
			using var deleteContent = Command(
				"DELETE FROM file_contents WHERE row_key NOT IN (SELECT row_key FROM indexed_files);",
				transaction);
			deleteContent.ExecuteNonQuery();
		}

		transaction.Commit();
		RelatarSaidas(folderId, linhas);
		return removed;
	}

	/// <summary>
	/// When hadPreviousContent is true, the old FTS row is deleted first. file_contents has no
	/// unique key, so inserting again without that delete would store a second body for the same
	/// key. Callers must pass true whenever a body may already exist.
	/// </summary>
	internal void IndexContent(string folderId, string relativePath, string text, string signature, bool hadPreviousContent = true, long tamanho = 0, long modificadoEm = 0)
	{
		var rowKey = RowKey(folderId, relativePath);

		using var transaction = _connection.BeginTransaction();
		if (hadPreviousContent)
		{
			DeleteContent(rowKey, transaction);
		}

		using (var insert = Command(
			"INSERT INTO file_contents (row_key, body) VALUES ($row_key, $body);",
			transaction))
		{
			insert.Parameters.AddWithValue("$row_key", rowKey);
			insert.Parameters.AddWithValue("$body", text);
			insert.ExecuteNonQuery();
		}

		UpdateContentSignature(rowKey, signature, transaction);
		transaction.Commit();
		RelatarConteudo(hadPreviousContent, folderId, rowKey, relativePath, signature, tamanho, modificadoEm);
	}

	/// <summary>
	/// Clears any old body and stores only the signature. ContentSignatures then lists the file,
	/// but content search finds nothing for it.
	/// </summary>
	internal void MarkContentIndexed(string folderId, string relativePath, string signature, bool hadPreviousContent = true, long tamanho = 0, long modificadoEm = 0)
	{
		// Arquivo vazio é o caso que faz este método existir. A assinatura TEM que ser
		// gravada mesmo assim.
		var rowKey = RowKey(folderId, relativePath);

		using var transaction = _connection.BeginTransaction();
		if (hadPreviousContent)
		{
			DeleteContent(rowKey, transaction);
		}

		UpdateContentSignature(rowKey, signature, transaction);
		transaction.Commit();
		RelatarConteudo(hadPreviousContent, folderId, rowKey, relativePath, signature, tamanho, modificadoEm, EstadoDoCorpo.Removido);
	}

	/// <summary>
	/// Name hits come first, in title order, up to limit; content hits follow in bm25 order,
	/// skipping keys already found by name. The result can hold up to twice limit. For example,
	/// limit 50 with 50 name hits and 50 content hits, 10 of them shared, returns 90.
	/// </summary>
	internal IReadOnlyList<SearchHit> Search(string query, int limit = 50, FiltroDeConteudo filtro = FiltroDeConteudo.Todos)
	{
		if (string.IsNullOrWhiteSpace(query))
		{
			return [];
		}

		var hits = SearchByName(query, limit, filtro).ToList();
		var seen = new HashSet<string>(hits.Select(hit => hit.RowKey), StringComparer.Ordinal);

		foreach (var hit in SearchByContent(query, limit, filtro))
		{
			if (seen.Add(hit.RowKey))
			{
				hits.Add(hit);
			}
		}

		return hits;
	}

	/// Impressão do índice: o bloco de estrutura do FTS5 e o maior rowid de
	/// `indexed_files`. Muda quando o índice muda, e invalida a posição de um
	/// cursor antigo.
	private string ImpressaoDoIndice()
	{
		// Joins the hex text of the file_contents_data block with id 1 and the highest
		// indexed_files rowid, separated by "|". When the block is missing, only the separator and
		// the row count remain.
		using var command = Command(
			"SELECT (SELECT hex(block) FROM file_contents_data WHERE id = 1),\n"
			+ "       (SELECT COALESCE(MAX(rowid), 0) FROM indexed_files);");
		using var reader = command.ExecuteReader();
		if (!reader.Read())
		{
			return "";
		}

		var hashDoIndice = reader.IsDBNull(0) ? "" : reader.GetString(0);
		const string separador = "|";
		var linhas = reader.GetInt64(1);

		return hashDoIndice + separador + linhas;
	}

	/// <summary>
	/// Fetches one row more than limite: if limite + 1 rows survive filtering, the extra row is
	/// dropped, and its presence means another page exists. Phase one walks title LIKE matches
	/// keyed by (title NOCASE, row_key). Phase two walks FTS matches keyed by (rank, rowid). Rows
	/// dropped by Politica or already in Vistos do not count, so each phase keeps querying until it
	/// has enough rows or a query returns fewer than asked.
	/// </summary>
	internal LoteDaBusca BuscarLote(string query, int limite = 50,
		FiltroDeConteudo filtro = FiltroDeConteudo.Todos, CursorDaBusca? cursor = null,
		CancellationToken ct = default)
	{
		if (string.IsNullOrWhiteSpace(query) || limite <= 0)
		{
			return new LoteDaBusca([], null);
		}

		// O cancelamento interrompe o comando em curso nesta conexão.
		using var registro = ct.Register(() => raw.sqlite3_interrupt(_connection.Handle));

		try
		{
			ct.ThrowIfCancellationRequested();
			var impressao = ImpressaoDoIndice();

			// Vistos passa de um lote ao seguinte: o que já foi entregue não volta.
			var vistos = cursor?.Vistos is { } cursorAnterior
				? new HashSet<string>(cursorAnterior, StringComparer.Ordinal)
				: new HashSet<string>(StringComparer.Ordinal);

			// Impressão diferente invalida a posição, nunca `Vistos`.
			var posicaoValida = cursor is not null && cursor.TemPosicao && cursor.Impressao == impressao;
			// A cursor from the content phase resumes in phase two. A stale cursor, or one without
			// a position, restarts phase one from the top, and Vistos hides what was already
			// delivered.
			var noConteudo = posicaoValida && cursor!.NoConteudo;
			string? ultimoTitulo = posicaoValida ? cursor!.Titulo : null;
			string? ultimaChave = posicaoValida ? cursor!.Chave : null;
			var ultimaNota = posicaoValida ? cursor!.Nota : 0d;
			var ultimaLinha = posicaoValida ? cursor!.Linha : 0L;
			// In both phases this flag means "has a keyset position": when it is true, the next
			// query gets the greater-than-position clause.
			var ignorarAteTitulo = posicaoValida;

			// The capacity of limite + 1 leaves room for the probe row that shows whether another
			// page exists.
			var itens = new List<(SearchHit Hit, long Linha, double Nota)>(limite + 1);
			var clausulaFiltro = ClausulaDoFiltro(filtro);
			var padraoTitulo = "%" + EscapeLikePattern(query) + "%";
			var faltam = limite + 1;

			if (!noConteudo)
			{
				while (itens.Count < faltam)
				{
					using var command = Command(
						$"SELECT f.row_key, f.title, f.relative_path, d.display_name, d.absolute_path\n"
						+ $"FROM indexed_files AS f\n"
						+ $"JOIN folders AS d ON d.id = f.folder_id\n"
						+ $"WHERE f.title LIKE $pattern ESCAPE '\\'\n"
						+ $"{clausulaFiltro}\n"
						+ $"{(ignorarAteTitulo ? "AND (f.title > $t COLLATE NOCASE OR (f.title = $t COLLATE NOCASE AND f.row_key > $k))" : "")}\n"
						+ $"ORDER BY f.title COLLATE NOCASE, f.row_key\n"
						+ $"LIMIT $limit;");
					command.Parameters.AddWithValue("$pattern", padraoTitulo);
					// Asks only for the rows still missing. For example, limite 20 with 15 rows
					// kept asks for 21 - 15 = 6.
					command.Parameters.AddWithValue("$limit", faltam - itens.Count);
					if (ignorarAteTitulo)
					{
						command.Parameters.AddWithValue("$t", ultimoTitulo!);
						command.Parameters.AddWithValue("$k", ultimaChave!);
					}

					var lidas = 0;
					var pedidas = faltam - itens.Count;
					using var reader = command.ExecuteReader();
					while (reader.Read())
					{
						lidas++;
						// The keyset advances on every row read, including rows skipped as seen or
						// dropped by the policy, so the next query starts after them.
						ultimoTitulo = reader.GetString(1);
						ultimaChave = reader.GetString(0);
						ignorarAteTitulo = true;
						if (vistos.Contains(ultimaChave))
						{
							// Já entregue num lote anterior: o keyset avança, a linha não volta.
							continue;
						}

						if (ReadHit(reader, snippet: string.Empty, SearchMatch.Title) is { } hit)
						{
							itens.Add((hit, 0, 0));
						}
					}

					// Fewer rows than asked means the LIKE matches are used up. A full read that
					// lost rows to filtering loops again from the advanced key.
					if (lidas < pedidas)
					{
						break;
					}
				}

				// Phase one ended short, so the rest of the page comes from content. The flag is
				// reset so that phase two starts from its best rank.
				if (itens.Count < faltam)
				{
					noConteudo = true;
					ignorarAteTitulo = false;
				}
			}

			var matchExpression = FtsMatchExpression(query);
			if (noConteudo && matchExpression.Length > 0)
			{
				// NOT LIKE do título: o que já saiu na fase do nome não volta na fase do
				// conteúdo.

				// O `snippet` saiu do SELECT: o trecho é refeito em memória do `body` de
				// cada linha da página, em Completar.
				while (itens.Count < faltam)
				{
					// FTS5 rank is bm25 by default, and lower values are better, so ascending
					// order puts the best matches first. The rowid breaks ties, which makes (rank,
					// rowid) a total order for the keyset.
					using var command = Command(
						$"SELECT f.row_key, f.title, f.relative_path, d.display_name, d.absolute_path,\n"
						+ $"       file_contents.rowid, rank\n"
						+ $"FROM file_contents\n"
						+ $"JOIN indexed_files AS f ON f.row_key = file_contents.row_key\n"
						+ $"JOIN folders AS d ON d.id = f.folder_id\n"
						+ $"WHERE file_contents MATCH $match\n"
						+ $"AND NOT (f.title LIKE $pattern ESCAPE '\\')\n"
						+ $"{clausulaFiltro}\n"
						+ $"{(ignorarAteTitulo ? "AND (rank > $n OR (rank = $n AND file_contents.rowid > $l))" : "")}\n"
						+ $"ORDER BY rank, file_contents.rowid\n"
						+ $"LIMIT $limit;");
					command.Parameters.AddWithValue("$match", matchExpression);
					command.Parameters.AddWithValue("$pattern", padraoTitulo);
					command.Parameters.AddWithValue("$limit", faltam - itens.Count);
					if (ignorarAteTitulo)
					{
						command.Parameters.AddWithValue("$n", ultimaNota);
						command.Parameters.AddWithValue("$l", ultimaLinha);
					}

					var lidas = 0;
					var pedidas = faltam - itens.Count;
					using var reader = command.ExecuteReader();
					while (reader.Read())
					{
						lidas++;
						// As in phase one, the position advances before the Vistos and policy
						// checks.
						ultimaLinha = reader.GetInt64(5);
						ultimaNota = reader.GetDouble(6);
						ignorarAteTitulo = true;
						if (vistos.Contains(reader.GetString(0)))
						{
							continue;
						}

						if (ReadHit(reader, snippet: string.Empty, SearchMatch.Content) is { } hit)
						{
							// The nonzero rowid stored with the hit marks it as a content hit,
							// both for Completar and for the cursor.
							itens.Add((hit, ultimaLinha, ultimaNota));
						}
					}

					if (lidas < pedidas)
					{
						break;
					}
				}
			}

			// Only a page that got the probe row gets a cursor. The probe is removed, and the
			// cursor takes its position from the last kept hit: a nonzero rowid means that hit
			// came from phase two.
			if (itens.Count > limite)
			{
				itens.RemoveAt(itens.Count - 1);
				var (ultimo, linhaDoUltimo, notaDoUltimo) = itens[^1];
				var novoCursor = linhaDoUltimo != 0
					? new CursorDaBusca(true, null, null, notaDoUltimo, linhaDoUltimo, true, impressao, vistos)
					: new CursorDaBusca(false, ultimo.Title, ultimo.RowKey, 0, 0, true, impressao, vistos);
				// vistos is the same set object the new cursor holds, so adding this page's keys
				// after building the cursor still reaches it.
				foreach (var (hit, _, _) in itens)
				{
					vistos.Add(hit.RowKey);
				}

				return new LoteDaBusca(Completar(itens, query, ct), novoCursor);
			}

			// Last page: there is no cursor, and its keys are not added to vistos.
			return new LoteDaBusca(Completar(itens, query, ct), null);
		}
		catch (SqliteException erro) when (erro.SqliteErrorCode == 9 && ct.IsCancellationRequested)
		{
			throw new OperationCanceledException(ct);
		}
	}

	/// Os trechos saíram do SQL da página: o `snippet()` montaria o texto do
	/// documento inteiro por linha. Aqui o trecho é refeito em memória do `body` de
	/// cada linha de conteúdo.
	private List<SearchHit> Completar(List<(SearchHit Hit, long Linha, double Nota)> itens, string query, CancellationToken ct)
	{
		// Each content hit costs one extra SELECT of its body by rowid, so a page of 50 content
		// hits runs 50 small queries. A body that is gone by then yields an empty string before
		// the snippet is built.
		var resultado = new List<SearchHit>(itens.Count);
		foreach (var (hit, linha, _) in itens)
		{
			ct.ThrowIfCancellationRequested();
			if (linha == 0)
			{
				resultado.Add(hit);
				continue;
			}

			using var command = Command("SELECT body FROM file_contents WHERE rowid = $l;");
			command.Parameters.AddWithValue("$l", linha);
			var body = command.ExecuteScalar() as string ?? string.Empty;
			resultado.Add(hit with { Snippet = TrechoDoDocumento.Gerar(body, query, MinimoParaPrefixo) });
		}

		return resultado;
	}

	/// <summary>
	/// Prefixes the clause with AND so it can follow the WHERE directly. With no filter the text is
	/// empty and the query is unchanged.
	/// </summary>
	private static string ClausulaDoFiltro(FiltroDeConteudo filtro)
	{
		var clausula = FamiliaDoArquivo.ClausulaSql(filtro, "f.title");
		return clausula is null ? "" : "AND " + clausula;
	}

	/// <summary>
	/// Matches the query as a substring of the title, with \, % and _ escaped. The order is
	/// case-insensitive by title only, with no tiebreaker, unlike BuscarLote.
	/// </summary>
	internal IReadOnlyList<SearchHit> SearchByName(string query, int limit = 50, FiltroDeConteudo filtro = FiltroDeConteudo.Todos)
	{
		if (string.IsNullOrWhiteSpace(query))
		{
			return [];
		}

		// The filter clause is spliced in as text. Only the pattern and the limit are bound as
		// parameters.
		using var command = Command((
			"SELECT f.row_key, f.title, f.relative_path, d.display_name, d.absolute_path\n"
			+ "FROM indexed_files AS f\n"
			+ "JOIN folders AS d ON d.id = f.folder_id\n"
			+ "WHERE f.title LIKE $pattern ESCAPE '\\'\n"
			+ "{FILTRO}\n"
			+ "ORDER BY f.title COLLATE NOCASE\n"
			+ "LIMIT $limit;").Replace("{FILTRO}", ClausulaDoFiltro(filtro),
			StringComparison.Ordinal));
		command.Parameters.AddWithValue("$pattern", "%" + EscapeLikePattern(query) + "%");
		command.Parameters.AddWithValue("$limit", limit);

		var hits = new List<SearchHit>();

		using var reader = command.ExecuteReader();
		while (reader.Read())
		{
			if (ReadHit(reader, snippet: string.Empty, SearchMatch.Title) is { } hit)
			{
				hits.Add(hit);
			}
		}

		return hits;
	}

	/// Devolve as linhas na ordem das chaves pedidas; chave que não está mais no
	/// índice fica de fora.
	internal IReadOnlyList<SearchHit> PorChaves(IReadOnlyList<string> rowKeys)
	{
		if (rowKeys.Count == 0)
		{
			return [];
		}

		var parametros = rowKeys.Select((_, i) => "$k" + i).ToArray();

		using var command = Command(
			"SELECT f.row_key, f.title, f.relative_path, d.display_name, d.absolute_path\n"
			+ "FROM indexed_files AS f\n"
			+ "JOIN folders AS d ON d.id = f.folder_id\n"
			+ "WHERE f.row_key IN (" + string.Join(", ", parametros) + ");");
		for (var i = 0; i < rowKeys.Count; i++)
		{
			command.Parameters.AddWithValue(parametros[i], rowKeys[i]);
		}

		var porChave = new Dictionary<string, SearchHit>(StringComparer.Ordinal);
		using (var reader = command.ExecuteReader())
		{
			while (reader.Read())
			{
				if (ReadHit(reader, snippet: string.Empty, SearchMatch.Title) is { } hit)
				{
					porChave[hit.RowKey] = hit;
				}
			}
		}

		// The result follows the order of rowKeys, so a key listed twice appears twice. Keys
		// dropped by Politica are left out, just like missing ones.
		return [.. from rowKey in rowKeys
			where porChave.ContainsKey(rowKey)
			select porChave[rowKey]];
	}

	/// <summary>
	/// Unlike BuscarLote, this ranks with bm25() directly and builds snippets in SQL, in a single
	/// query with no paging.
	/// </summary>
	internal IReadOnlyList<SearchHit> SearchByContent(string query, int limit = 50, FiltroDeConteudo filtro = FiltroDeConteudo.Todos)
	{
		var matchExpression = FtsMatchExpression(query);
		if (matchExpression.Length == 0)
		{
			return [];
		}

		// snippet() reads column 1 (body) with no highlight markers, puts "…" where the text is
		// cut, and keeps at most 12 tokens.
		using var command = Command((
			"SELECT f.row_key, f.title, f.relative_path, d.display_name, d.absolute_path,\n"
			+ "       snippet(file_contents, 1, '', '', '…', 12)\n"
			+ "FROM file_contents\n"
			+ "JOIN indexed_files AS f ON f.row_key = file_contents.row_key\n"
			+ "JOIN folders AS d ON d.id = f.folder_id\n"
			+ "WHERE file_contents MATCH $match\n"
			+ "{FILTRO}\n"
			+ "ORDER BY bm25(file_contents)\n"
			+ "LIMIT $limit;").Replace("{FILTRO}", ClausulaDoFiltro(filtro),
			StringComparison.Ordinal));
		command.Parameters.AddWithValue("$match", matchExpression);
		command.Parameters.AddWithValue("$limit", limit);

		var hits = new List<SearchHit>();

		using var reader = command.ExecuteReader();
		while (reader.Read())
		{
			// A NULL snippet becomes an empty string before ReadHit builds the hit.
			var snippet = reader.IsDBNull(5) ? string.Empty : reader.GetString(5);
			if (ReadHit(reader, snippet, SearchMatch.Content) is { } hit)
			{
				hits.Add(hit);
			}
		}

		return hits;
	}

	/// Página de linhas da pasta em ordem de `row_key`, a partir da chave seguinte a
	/// `depoisDe` (keyset, não OFFSET).
	internal List<(string RowKey, string RelativePath, bool Indexable)> LinhasDaPasta(string folderId, string? depoisDe, int limite)
	{
		using var command = Command(
			"SELECT row_key, relative_path, content_signature IS NOT NULL\n"
			+ "FROM indexed_files\n"
			+ "WHERE folder_id = $folder_id AND row_key > $depois\n"
			+ "ORDER BY row_key\n"
			+ "LIMIT $limite;");
		command.Parameters.AddWithValue("$folder_id", folderId);
		// A null start becomes an empty string, which sorts before every non-empty key, so the
		// first page begins at the folder's first row.
		command.Parameters.AddWithValue("$depois", depoisDe ?? string.Empty);
		command.Parameters.AddWithValue("$limite", limite);
		var linhas = new List<(string, string, bool)>();
		using var reader = command.ExecuteReader();
		while (reader.Read())
		{
			// Indexable is true whenever a signature exists, including rows from
			// MarkContentIndexed that have no body.
			linhas.Add((reader.GetString(0), reader.GetString(1), reader.GetInt64(2) != 0));
		}

		return linhas;
	}

	/// <summary>
	/// File counts come from a count per folder. A catalog without origin reports the fixed
	/// 'windows' value, which is the same as the column's default.
	/// </summary>
	internal IReadOnlyList<IndexedFolder> Folders()
	{
		var comOrigem = ColumnExists("folders", "origin");

		using var command = Command(
			"SELECT d.id, d.display_name, d.absolute_path, d.date_added,\n"
			+ "       (SELECT count(*) FROM indexed_files WHERE folder_id = d.id),\n"
			+ "       " + (comOrigem ? "d.origin" : "'windows'") + "\n"
			+ "FROM folders AS d\n"
			+ "ORDER BY d.display_name COLLATE NOCASE;");
		var folders = new List<IndexedFolder>();

		using var reader = command.ExecuteReader();
		while (reader.Read())
		{
			folders.Add(new IndexedFolder(
				reader.GetString(0),
				reader.GetString(1),
				reader.GetString(2),
				reader.GetFieldValue<DateTimeOffset>(3),
				reader.GetInt64(4),
				reader.GetString(5)));
		}

		return folders;
	}

	/// <summary>
	/// Applies the same normalization and lower-casing as EnsureFolder, so any spelling
	/// EnsureFolder would merge finds the same id. Returns null for a folder that was never added.
	/// </summary>
	internal string? FindFolderId(string absolutePath)
	{
		using var command = Command("SELECT id FROM folders WHERE path_key = $path_key;");
		command.Parameters.AddWithValue("$path_key", NormalizeFolderPath(absolutePath).ToLowerInvariant());
		return command.ExecuteScalar() as string;
	}

	/// <summary>
	/// Deletes the folder's file rows, the folder row and every orphan body in one transaction.
	/// Returns the number of file rows removed.
	/// </summary>
	internal int RemoveFolder(string folderId)
	{
		if (AoAlterar is not null)
		{
			// A origem tem que entrar no cache antes do DELETE da pasta: o relatório
			// das saídas roda depois dele.
			PastaDescrita(folderId);
		}

		using var transaction = _connection.BeginTransaction();

		// Antes dos DELETEs: depois deles o título e o caminho não existem mais.
		var linhas = LinhasQueVaoSair(
			"SELECT row_key, title, relative_path FROM indexed_files WHERE folder_id = $folder_id;",
			transaction,
			comando => comando.Parameters.AddWithValue("$folder_id", folderId));

		int removed;
		using (var delete = Command("DELETE FROM indexed_files WHERE folder_id = $folder_id;", transaction))
		{
			delete.Parameters.AddWithValue("$folder_id", folderId);
			removed = delete.ExecuteNonQuery();
		}

		using (var delete = Command("DELETE FROM folders WHERE id = $folder_id;", transaction))
		{
			delete.Parameters.AddWithValue("$folder_id", folderId);
			delete.ExecuteNonQuery();
		}

		using (var deleteContent = Command(
			"DELETE FROM file_contents WHERE row_key NOT IN (SELECT row_key FROM indexed_files);",
			transaction))
		{
			deleteContent.ExecuteNonQuery();
		}

		transaction.Commit();
		RelatarSaidas(folderId, linhas);
		return removed;
	}

	/// <summary>
	/// TRUNCATE copies the WAL contents into the database and then truncates the -wal file to zero
	/// bytes.
	/// </summary>
	internal void Checkpoint()
	{
		Execute("PRAGMA wal_checkpoint(TRUNCATE);");
	}

	public void Dispose()
	{
		_connection.Dispose();
	}

	/// <summary>
	/// A fresh database gets every column, including origin and the Explorar columns, so the later
	/// migrations find them already present. The FTS table stores row_key UNINDEXED, which keeps
	/// keys out of the searchable terms.
	/// </summary>
	private void CreateSchemaIfNeeded()
	{
		Execute(
			"CREATE TABLE IF NOT EXISTS folders (\n"
			+ "    id            TEXT PRIMARY KEY,\n"
			+ "    display_name  TEXT NOT NULL,\n"
			+ "    absolute_path TEXT NOT NULL,\n"
			+ "    path_key      TEXT NOT NULL UNIQUE,\n"
			+ "    date_added    TEXT NOT NULL,\n"
			+ "    origin        TEXT NOT NULL DEFAULT 'windows'\n"
			+ ");");

		Execute(
			"CREATE TABLE IF NOT EXISTS indexed_files (\n"
			+ "    row_key           TEXT PRIMARY KEY,\n"
			+ "    folder_id         TEXT NOT NULL,\n"
			+ "    title             TEXT NOT NULL,\n"
			+ "    relative_path     TEXT NOT NULL,\n"
			+ "    content_signature TEXT,\n"
			+ "    tamanho           INTEGER,\n"
			+ "    modificado_em     INTEGER\n"
			+ ");");

		// Built on title COLLATE NOCASE, the same collation as the ORDER BY and the keyset
		// comparison of phase one.
		Execute("CREATE INDEX IF NOT EXISTS idx_indexed_files_title ON indexed_files(title COLLATE NOCASE);");
		Execute("CREATE INDEX IF NOT EXISTS idx_indexed_files_folder_id ON indexed_files(folder_id);");

		Execute(
			"CREATE VIRTUAL TABLE IF NOT EXISTS file_contents USING fts5(\n"
			+ "    row_key UNINDEXED,\n"
			+ "    body,\n"
			+ "    tokenize = 'unicode61 remove_diacritics 1'\n"
			+ ");");

		// Tabela temporária: vive só nesta conexão e nunca entra no arquivo do índice.
		Execute(
			"CREATE TEMP TABLE IF NOT EXISTS sync_batch (\n"
			+ "    row_key   TEXT PRIMARY KEY,\n"
			+ "    folder_id TEXT NOT NULL\n"
			+ ");");
		// An index on a temp table is created in the temp schema too. It serves the per-folder
		// DELETE and the NOT IN lookups.
		Execute("CREATE INDEX IF NOT EXISTS idx_sync_batch_folder_id ON sync_batch(folder_id);");
	}

	/// <summary>
	/// Stamps user_version only after folders.origin is confirmed. If the column is still missing,
	/// the version stays old and the next writable open tries again.
	/// </summary>
	private void MigrateSchema()
	{
		if (SchemaVersionInDatabase >= SchemaVersion)
		{
			return;
		}

		// Idempotente por inspeção de PRAGMA: a coluna só é criada se ainda não existe.
		if (!ColumnExists("folders", "origin"))
		{
			// Todo catálogo que existe hoje foi montado por pastas deste computador: o
			// DEFAULT dá a todas as raízes a origem 'windows'.
			Execute("ALTER TABLE folders ADD COLUMN origin TEXT NOT NULL DEFAULT 'windows';");

			// Checks again after the ALTER; if the column is still missing, the method returns
			// without stamping the version.
			if (!ColumnExists("folders", "origin"))
			{
				return;
			}
		}

		Execute($"PRAGMA user_version = {SchemaVersion};");
	}

	/// Migração ADITIVA das colunas do Explorar: ALTER das duas colunas e os dois
	/// índices. Uma falha aqui desliga as colunas em vez de derrubar a abertura do
	/// índice.
	private bool GarantirColunasDoExplorar()
	{
		try
		{
			if (!ColumnExists("indexed_files", "tamanho"))
			{
				Execute("ALTER TABLE indexed_files ADD COLUMN tamanho INTEGER;");
			}

			if (!ColumnExists("indexed_files", "modificado_em"))
			{
				Execute("ALTER TABLE indexed_files ADD COLUMN modificado_em INTEGER;");
			}

			if (!ColumnExists("indexed_files", "tamanho") || !ColumnExists("indexed_files", "modificado_em"))
			{
				return false;
			}

			Execute(
				"CREATE INDEX IF NOT EXISTS idx_explorar_data ON indexed_files(COALESCE(modificado_em, -1), row_key);");
			Execute(
				"CREATE INDEX IF NOT EXISTS idx_explorar_tamanho ON indexed_files(COALESCE(tamanho, -1), row_key);");
			return true;
		}
		catch (SqliteException)
		{
			return false;
		}
	}

	private bool ColumnExists(string table, string column)
	{
		using var command = Command("PRAGMA table_info(" + table + ");");
		using var reader = command.ExecuteReader();
		while (reader.Read())
		{
			if (string.Equals(reader.GetString(1), column, StringComparison.Ordinal))
			{
				return true;
			}
		}

		return false;
	}

	private void Execute(string sql)
	{
		using var command = _connection.CreateCommand();
		command.CommandText = sql;
		command.ExecuteNonQuery();
	}

	/// <summary>
	/// A SQL NULL comes back as an empty string, because DBNull.ToString() is empty. Only a query
	/// that returns no row gives null.
	/// </summary>
	private string? Scalar(string sql)
	{
		using var command = _connection.CreateCommand();
		command.CommandText = sql;
		return command.ExecuteScalar()?.ToString();
	}

	/// <summary>
	/// Each file is staged in sync_batch, where INSERT OR IGNORE makes a repeated key harmless, and
	/// is upserted into indexed_files. Both commands are prepared once per chunk and rebound for
	/// each file. Only keys missing before the chunk are reported, as Adicionado; updates to
	/// existing rows go unreported here.
	/// </summary>
	private void WriteBatch(string folderId, IReadOnlyList<DiscoveredFile> files, int start, int end)
	{
		// Sem relatório, o SELECT que separa "adicionado" de "alterado" nunca roda.
		var existentes = AoAlterar is not null
			? ChavesExistentes(folderId, files, start, end)
			: [];

		// Só as linhas novas entram no relatório do lote, que sai depois do COMMIT.
		var alterados = AoAlterar is not null ? new List<(string RowKey, string Titulo, string Caminho, string Assinatura, long Tamanho, long ModificadoEm)>() : null;

		using var transaction = _connection.BeginTransaction();

		using var insertBatch = Command(
			"INSERT OR IGNORE INTO sync_batch (row_key, folder_id) VALUES ($row_key, $folder_id);",
			transaction);
		var batchKey = insertBatch.Parameters.Add("$row_key", SqliteType.Text);
		insertBatch.Parameters.AddWithValue("$folder_id", folderId);

		using var upsert = Command(SqlDoUpsert(), transaction);
		var rowKey = upsert.Parameters.Add("$row_key", SqliteType.Text);
		upsert.Parameters.AddWithValue("$folder_id", folderId);
		var title = upsert.Parameters.Add("$title", SqliteType.Text);
		var relativePath = upsert.Parameters.Add("$relative_path", SqliteType.Text);
		// These two parameters are bound only when the columns exist, matching the shape that
		// SqlDoUpsert returns.
		var tamanho = _colunasDoExplorar ? upsert.Parameters.Add("$tamanho", SqliteType.Integer) : null;
		var modificadoEm = _colunasDoExplorar ? upsert.Parameters.Add("$modificado_em", SqliteType.Integer) : null;

		for (var i = start; i < end; i++)
		{
			var file = files[i];
			var key = RowKey(folderId, file.RelativePath);

			batchKey.Value = key;
			insertBatch.ExecuteNonQuery();

			rowKey.Value = key;
			title.Value = file.Title;
			relativePath.Value = file.RelativePath;
			if (tamanho is not null && modificadoEm is not null)
			{
				// Null puro quando o arquivo não deu metadados: o COALESCE do UPSERT
				// preserva o que já estava.
				var (t, m) = MetadadosDoExplorar(file);
				tamanho.Value = t;
				modificadoEm.Value = m;
			}

			upsert.ExecuteNonQuery();

			if (alterados is not null && !existentes.Contains(key))
			{
				alterados.Add((key, file.Title, file.RelativePath, file.Signature, file.Tamanho, file.ModificadoEm));
			}
		}

		transaction.Commit();
		if (alterados is not null)
		{
			foreach (var (key, titulo, caminho, assinatura, tamanhoDoArquivo, modificado) in alterados)
			{
				Relatar(OperacaoDoCatalogo.Adicionado, folderId, key, titulo, caminho, assinatura, tamanhoDoArquivo, modificado);
			}
		}
	}

	/// <summary>
	/// Both forms are keyed on row_key. The choice follows _colunasDoExplorar, the same flag that
	/// decides whether UpsertFile and WriteBatch bind $tamanho and $modificado_em.
	/// </summary>
	private string SqlDoUpsert()
	{
		if (!_colunasDoExplorar)
		{
			// Índice que nunca ganhou as colunas do Explorar: o UPSERT não menciona
			// tamanho nem modificado_em.
			return
				"INSERT INTO indexed_files (row_key, folder_id, title, relative_path)\n"
				+ "VALUES ($row_key, $folder_id, $title, $relative_path)\n"
				+ "ON CONFLICT(row_key) DO UPDATE SET\n"
				+ "    folder_id     = excluded.folder_id,\n"
				+ "    title         = excluded.title,\n"
				+ "    relative_path = excluded.relative_path;";
		}

		// `content_signature` fica de fora do UPDATE SET: a assinatura já gravada não
		// é zerada.
		return
			"INSERT INTO indexed_files (row_key, folder_id, title, relative_path, tamanho, modificado_em)\n"
			+ "VALUES ($row_key, $folder_id, $title, $relative_path, $tamanho, $modificado_em)\n"
			+ "ON CONFLICT(row_key) DO UPDATE SET\n"
			+ "    folder_id     = excluded.folder_id,\n"
			+ "    title         = excluded.title,\n"
			+ "    relative_path = excluded.relative_path,\n"
			+ "    tamanho       = COALESCE(excluded.tamanho, indexed_files.tamanho),\n"
			+ "    modificado_em = COALESCE(excluded.modificado_em, indexed_files.modificado_em);";
	}

	/// <summary>
	/// The size goes with the time: ModificadoEm 0 sends NULL for both, even when Tamanho is 1234.
	/// </summary>
	private static (object Tamanho, object ModificadoEm) MetadadosDoExplorar(DiscoveredFile file)
	{
		// Sem data de modificação: vai NULL, e o COALESCE preserva quem já tinha.
		return file.ModificadoEm <= 0
			? ((object)DBNull.Value, (object)DBNull.Value)
			: (file.Tamanho, file.ModificadoEm);
	}

	// Uma consulta por SignatureQuerySize linhas em vez de uma por arquivo — é a mesma
	// troca que o ContentSignatures(folderId, rowKeys) já faz nas leituras em lote.
	private HashSet<string> ChavesExistentes(string folderId, IReadOnlyList<DiscoveredFile> files, int start, int end)
	{
		// Looks for keys only within this folder. The range from start to end is split into steps
		// of SignatureQuerySize, and parameter names use absolute indexes, as ContentSignatures
		// does.
		var existentes = new HashSet<string>(StringComparer.Ordinal);
		for (var i = start; i < end; i += SignatureQuerySize)
		{
			var fim = Math.Min(i + SignatureQuerySize, end);
			var parametros = string.Join(',', Enumerable.Range(i, fim - i).Select(k => "$k" + k));
			using var command = Command(
				"SELECT row_key FROM indexed_files\n"
				+ "WHERE folder_id = $folder_id AND row_key IN (" + parametros + ");");
			command.Parameters.AddWithValue("$folder_id", folderId);
			for (var k = i; k < fim; k++)
			{
				command.Parameters.AddWithValue("$k" + k, RowKey(folderId, files[k].RelativePath));
			}

			using var reader = command.ExecuteReader();
			while (reader.Read())
			{
				existentes.Add(reader.GetString(0));
			}
		}

		return existentes;
	}

	private void DeleteBatchRowKeys(string folderId, SqliteTransaction transaction)
	{
		// Takes the transaction because FinishBatchSync and BeginBatchSync call it with one
		// already open.
		using var command = Command("DELETE FROM sync_batch WHERE folder_id = $folder_id;", transaction);
		command.Parameters.AddWithValue("$folder_id", folderId);
		command.ExecuteNonQuery();
	}

	private void DeleteContent(string rowKey, SqliteTransaction transaction)
	{
		// Deleting by the UNINDEXED row_key column removes every body row with that key.
		using var command = Command("DELETE FROM file_contents WHERE row_key = $row_key;", transaction);
		command.Parameters.AddWithValue("$row_key", rowKey);
		command.ExecuteNonQuery();
	}

	private void UpdateContentSignature(string rowKey, string signature, SqliteTransaction transaction)
	{
		// Changes only indexed_files. When the row does not exist, the UPDATE changes nothing.
		using var command = Command(
			"UPDATE indexed_files SET content_signature = $signature WHERE row_key = $row_key;",
			transaction);
		command.Parameters.AddWithValue("$signature", signature);
		command.Parameters.AddWithValue("$row_key", rowKey);
		command.ExecuteNonQuery();
	}

	private SqliteCommand Command(string sql, SqliteTransaction? transaction = null)
	{
		// The caller owns the returned command and disposes it. While a transaction is open,
		// Microsoft.Data.Sqlite requires every command to carry it, which is why every helper used
		// inside one takes the transaction as a parameter.
		var command = _connection.CreateCommand();
		command.CommandText = sql;
		command.Transaction = transaction;
		return command;
	}

	internal static string NormalizeFolderPath(string absolutePath)
	{
		var full = Path.GetFullPath(absolutePath);
		// Trims trailing separators: "C:\Docs\" becomes "C:\Docs". On Unix, "/" trims to an empty
		// string, so the full path is kept instead.
		var trimmed = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

		// "C:\" perde o '\' ao Trim e vira "C:", que deixa de ser caminho absoluto na
		// resolução relativa-à-unidade-atual.
		return trimmed.Length == 0 || trimmed.EndsWith(':') ? full : trimmed;
	}

	// Cada palavra vira uma frase entre aspas; a partir de MinimoParaPrefixo letras,
	// casa também por prefixo.
	private static string FtsMatchExpression(string query)
	{
		if (string.IsNullOrWhiteSpace(query))
		{
			return string.Empty;
		}

		// A null separator array splits on any whitespace, and empty entries are dropped.
		var words = query.Split(default(char[])!, StringSplitOptions.RemoveEmptyEntries)
			.Select(word =>
			{
				var quoted = "\"" + word.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
				return word.Length < MinimoParaPrefixo ? quoted : quoted + '*';
			});

		return string.Join(' ', words);
	}

	/// <summary>
	/// Backslashes are escaped first, so the escapes added after them are not doubled. For example,
	/// 50%_a becomes 50\%\_a, matching ESCAPE '\' in the queries.
	/// </summary>
	private static string EscapeLikePattern(string raw)
		=> raw.Replace("\\", "\\\\", StringComparison.Ordinal)
			.Replace("%", "\\%", StringComparison.Ordinal)
			.Replace("_", "\\_", StringComparison.Ordinal);

	/// <summary>
	/// Every caller selects row_key, title, relative_path, display_name and absolute_path as
	/// columns 0 to 4. The policy check runs on the absolute path rebuilt from those columns.
	/// </summary>
	private SearchHit? ReadHit(SqliteDataReader reader, string snippet, SearchMatch matchedIn)
	{
		var relativePath = reader.GetString(2);
		var folderPath = reader.GetString(4);

		// Linha cujo caminho a política protege não aparece na busca.
		var fullPath = ToAbsolutePath(folderPath, relativePath);
		if (Politica.Protecao(folderPath, fullPath, isDirectory: false) is not null)
		{
			return null;
		}

		return new SearchHit(
			reader.GetString(0),
			reader.GetString(1),
			relativePath,
			reader.GetString(3),
			fullPath,
			snippet,
			matchedIn);
	}

	/// <summary>
	/// Stored relative paths use '/', which is replaced by the platform separator before joining
	/// with the folder path.
	/// </summary>
	internal static string ToAbsolutePath(string folderAbsolutePath, string relativePath)
		=> Path.Combine(folderAbsolutePath, relativePath.Replace('/', Path.DirectorySeparatorChar));

	/// <summary>
	/// The catalog file lives under the user's local application data folder.
	/// </summary>
	internal static string DefaultDatabasePath()
		=> Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
			"Valvotra",
			"index.sqlite");
}
