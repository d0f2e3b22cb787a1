using LorsaNex.Index;
using Microsoft.Data.Sqlite;

namespace LorsaNex.Arquivo;

/// <summary>
/// Do RowKey que o par pediu ao arquivo no disco, pelo índice de busca (somente leitura):
/// a linha de <c>indexed_files</c> com a pasta dela. Só resolve o que está no índice.
/// </summary>
internal static class ResolvedorDeArquivo
{
    /// <summary>O arquivo do RowKey, ou null e a causa em <paramref name="falha"/>.</summary>
    internal static ArquivoResolvido? Resolver(string caminhoDoBanco, string rowKey, out FalhaDeResolucao falha)
    {
        falha = FalhaDeResolucao.NaoEncontrado;
        string titulo, caminho;
        try
        {
            using var conexao = Abrir(caminhoDoBanco);
            if (conexao == null) { falha = FalhaDeResolucao.BancoIndisponivel; return null; }
            using var comando = conexao.CreateCommand();
            comando.CommandText =
                "SELECT f.title, f.relative_path, d.absolute_path FROM indexed_files AS f "
                + "JOIN folders AS d ON d.id = f.folder_id WHERE f.row_key = $row_key;";
            comando.Parameters.AddWithValue("$row_key", rowKey);
            using var leitor = comando.ExecuteReader();
            if (!leitor.Read()) return null;
            titulo = leitor.GetString(0);
            caminho = SearchIndexStore.ToAbsolutePath(leitor.GetString(2), leitor.GetString(1));
        }
        catch (SqliteException)
        {
            falha = FalhaDeResolucao.BancoIndisponivel;
            return null;
        }

        try
        {
            var info = new FileInfo(caminho);
            if (!info.Exists) { falha = FalhaDeResolucao.ArquivoSumiu; return null; }
            return new ArquivoResolvido(rowKey, titulo, info.FullName, info.Length,
                new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            falha = FalhaDeResolucao.ArquivoSumiu;
            return null;
        }
    }

    /// <summary>A assinatura de conteúdo que o índice guarda para o RowKey (null se não há ou o banco não abre).</summary>
    internal static string? AssinaturaAtual(string caminhoDoBanco, string rowKey)
    {
        try
        {
            using var conexao = Abrir(caminhoDoBanco);
            if (conexao == null) return null;
            using var comando = conexao.CreateCommand();
            comando.CommandText = "SELECT content_signature FROM indexed_files WHERE row_key = $row_key;";
            comando.Parameters.AddWithValue("$row_key", rowKey);
            return comando.ExecuteScalar() as string;
        }
        catch (SqliteException)
        {
            return null;
        }
    }

    /// <summary>
    /// O texto que o índice guarda para cada RowKey pedido, para o catálogo levar o corpo ao par;
    /// o que não tem texto fica de fora.
    /// </summary>
    internal static IReadOnlyDictionary<string, string> Textos(string caminhoDoBanco, IReadOnlyCollection<string> rowKeys)
    {
        var textos = new Dictionary<string, string>(StringComparer.Ordinal);
        using var conexao = Abrir(caminhoDoBanco);
        if (conexao == null || rowKeys.Count == 0) return textos;
        var chaves = rowKeys.ToArray();
        using var comando = conexao.CreateCommand();
        comando.CommandText = "SELECT row_key, body FROM file_contents WHERE row_key IN ("
            + string.Join(", ", chaves.Select((_, i) => "$k" + i)) + ") AND body <> '';";
        for (var i = 0; i < chaves.Length; i++) comando.Parameters.AddWithValue("$k" + i, chaves[i]);
        using var leitor = comando.ExecuteReader();
        while (leitor.Read()) textos[leitor.GetString(0)] = leitor.GetString(1);
        return textos;
    }

    private static SqliteConnection? Abrir(string caminhoDoBanco)
    {
        if (!File.Exists(caminhoDoBanco)) return null;
        var conexao = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = caminhoDoBanco,
            Mode = SqliteOpenMode.ReadOnly,
        }.ToString());
        conexao.Open();
        using var espera = conexao.CreateCommand();
        espera.CommandText = "PRAGMA busy_timeout = 5000;";
        espera.ExecuteNonQuery();
        return conexao;
    }
}
