namespace LorsaNex.Explorar;

using System.Collections.Generic;

using Microsoft.Data.Sqlite;

using LorsaNex.Index;

/// <summary>
/// Os favoritos do Explorar — uma lista pequena do Agent, num ficheiro à parte do índice
/// (irmão de <c>valvotra-search.sqlite</c>), nunca dentro dele.
///
/// Uma ligação fresca por escrita ou leitura e fechada logo.
/// </summary>
internal static class FavoritosDoExplorar
{
    /// <summary>O nome do ficheiro do lado do índice.</summary>
    internal const string NomeDoArquivo = "favoritos.sqlite";

    /// <summary>
    /// O caminho de <see cref="NomeDoArquivo"/> ao lado de um caminho de índice — null devolve o
    /// ao lado do default (<see cref="SearchIndexStore.DefaultDatabasePath"/>).
    /// </summary>
    internal static string CaminhoAoLadoDe(string? caminhoDoIndice)
    {
        var diretorio = Path.GetDirectoryName(caminhoDoIndice ?? SearchIndexStore.DefaultDatabasePath()) ?? ".";
        return Path.Combine(diretorio, NomeDoArquivo);
    }

    /// <summary>
    /// Marca ou desmarca um favorito — idempotente nos dois sentidos (marcar duas vezes é uma
    /// marca, desmarcar uma chave que não está lá é nada), criando o ficheiro e a tabela se ainda
    /// não existirem.
    /// </summary>
    internal static void Definir(string caminho, string chave, bool favorito, DateTimeOffset? agora = null)
    {
        lock (Trava)
        {
            using var conexao = AbrirParaEscrita(caminho);
            using var comando = conexao.CreateCommand();
            if (favorito)
            {
                comando.CommandText = "INSERT OR IGNORE INTO favoritos (chave, criado_em) VALUES ($c, $em);";
                comando.Parameters.AddWithValue("$em", (agora ?? DateTimeOffset.UtcNow).ToUnixTimeMilliseconds());
            }
            else
            {
                comando.CommandText = "DELETE FROM favoritos WHERE chave = $c;";
            }
            comando.Parameters.AddWithValue("$c", chave);
            comando.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Todas as chaves marcadas como favorito — vazio com o ficheiro ainda não criado, ou sem
    /// nenhum favorito. Uma ligação SqliteOpenMode.ReadOnly fresca por chamada, `busy_timeout`
    /// para o pouco tempo em que a escrita ainda não fechou.
    /// </summary>
    internal static HashSet<string> Chaves(string caminho)
    {
        var resultado = new HashSet<string>(StringComparer.Ordinal);
        if (!File.Exists(caminho)) return resultado;

        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = caminho,
            Mode = SqliteOpenMode.ReadOnly,
        };
        using var conexao = new SqliteConnection(builder.ToString());
        conexao.Open();
        using var comando = conexao.CreateCommand();
        comando.CommandText = "PRAGMA busy_timeout = 5000;";
        comando.ExecuteNonQuery();
        comando.CommandText = "SELECT chave FROM favoritos;";
        try
        {
            using var leitor = comando.ExecuteReader();
            while (leitor.Read()) resultado.Add(leitor.GetString(0));
        }
        catch (SqliteException)
        {
            // Ficheiro sem a tabela nenhuma ainda (a escrita ainda não criou) — nada a marcar.
        }
        return resultado;
    }

    /// <summary>
    /// Apaga de uma vez cada chave guardada que <paramref name="existentes"/> diz não existir mais
    /// no índice. Um conjunto nulo não apaga nada. Devolve quantas chaves saíram.
    /// Dentro da mesma <c>Trava</c> de escrita do <see cref="Definir"/>, para não correr contra
    /// uma marcação nova ao mesmo tempo.
    /// </summary>
    internal static int Podar(string caminho, Func<IReadOnlyCollection<string>, IReadOnlySet<string>> existentes)
    {
        if (!File.Exists(caminho)) return 0;
        lock (Trava)
        {
            var guardadas = Chaves(caminho);
            if (guardadas.Count == 0) return 0;
            var vivas = existentes(guardadas);
            if (vivas is null) return 0;

            var mortas = guardadas.Where(k => !vivas.Contains(k)).ToList();
            if (mortas.Count == 0) return 0;

            using var conexao = AbrirParaEscrita(caminho);
            using var transacao = conexao.BeginTransaction();
            using var comando = conexao.CreateCommand();
            comando.Transaction = transacao;
            comando.CommandText = "DELETE FROM favoritos WHERE chave = $c;";
            var parametro = comando.Parameters.Add("$c", SqliteType.Text);
            foreach (var morta in mortas)
            {
                parametro.Value = morta;
                comando.ExecuteNonQuery();
            }
            transacao.Commit();
            return mortas.Count;
        }
    }

    private static SqliteConnection AbrirParaEscrita(string caminho)
    {
        var dir = Path.GetDirectoryName(caminho);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = caminho,
            Mode = SqliteOpenMode.ReadWriteCreate,
        };
        var conexao = new SqliteConnection(builder.ToString());
        conexao.Open();
        using var comando = conexao.CreateCommand();
        comando.CommandText = """
            PRAGMA busy_timeout = 5000;
            PRAGMA journal_mode = WAL;
            CREATE TABLE IF NOT EXISTS favoritos (
                chave     TEXT PRIMARY KEY,
                criado_em INTEGER NOT NULL
            );
            """;
        comando.ExecuteNonQuery();
        return conexao;
    }

    private static readonly Lock Trava = new();
}
