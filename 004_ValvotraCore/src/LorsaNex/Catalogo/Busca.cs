using Microsoft.Data.Sqlite;
using LorsaNex.Relay;

namespace LorsaNex.Catalogo;

/// <summary>
/// Busca no catálogo remoto — o índice que vem de outros aparelhos da conta.
///
/// O título continua por LIKE na coluna já dobrada. As palavras dentro dos
/// arquivos são outro jogo e ficam numa tabela FTS5 própria ("conteudo_remoto").
///
/// A união das duas é o que permite responder na mesma chamada, com os acertos de título antes,
/// e as duas tabelas têm a mesma chave: (valvotra_id, row_key). Uma linha removida entre as
/// duas consultas cai fora no JOIN sem virar erro.
/// </summary>
internal sealed class BuscaNoCatalogo
{
    private readonly CatalogoStore _store;

    /// <summary>
    /// Quantos acertos uma busca devolve, se quem chama não disser outro número.
    /// </summary>
    internal const int LimitePadrao = 50;

    /// <summary>
    /// Aquém disso a consulta não é uma palavra, é um fragmento.
    /// </summary>
    private const int MinimoParaPrefixo = 3;

    internal BuscaNoCatalogo(CatalogoStore store)
        => _store = store;

    internal IReadOnlyList<AcertoDoCatalogo> Buscar(
        string termo,
        int limite = LimitePadrao,
        string? valvotraId = null,
        string? origem = null,
        string? localizacaoId = null,
        FiltroDeConteudo filtro = FiltroDeConteudo.Todos)
    {
        if (string.IsNullOrWhiteSpace(termo)) return Array.Empty<AcertoDoCatalogo>();

        var filtros = new List<string> { "titulo_dobrado LIKE $termo ESCAPE '\\'" };
        if (valvotraId is not null) filtros.Add("valvotra_id = $aparelho");
        if (origem is not null) filtros.Add("origem = $origem");
        if (localizacaoId is not null) filtros.Add("localizacao_id = $localizacao");
        // O filtro do título é o mesmo da pesquisa local — mesma lista, mesma certeza.
        var clausulaDoFiltro = FamiliaDoArquivo.ClausulaSql(filtro, "titulo");
        if (clausulaDoFiltro is not null) filtros.Add(clausulaDoFiltro);

        using var comando = _store.Comando($$"""
            SELECT valvotra_id, row_key, titulo, caminho, origem,
                   localizacao_id, localizacao_nome, tamanho, modificado_em, assinatura
            FROM item_remoto
            WHERE {{string.Join(" AND ", filtros)}}
            ORDER BY titulo COLLATE NOCASE, valvotra_id, row_key
            LIMIT $limite;
            """);
        comando.Parameters.AddWithValue("$termo", "%" + Escapar(DobraDeBusca.Dobrar(termo)) + "%");
        comando.Parameters.AddWithValue("$limite", limite);
        if (valvotraId is not null) comando.Parameters.AddWithValue("$aparelho", valvotraId);
        if (origem is not null) comando.Parameters.AddWithValue("$origem", origem);
        if (localizacaoId is not null) comando.Parameters.AddWithValue("$localizacao", localizacaoId);

        var acertos = new List<AcertoDoCatalogo>();
        using (var leitor = comando.ExecuteReader())
            while (leitor.Read())
            {
                acertos.Add(new AcertoDoCatalogo(
                    leitor.GetString(0), leitor.GetString(1), leitor.GetString(2), leitor.GetString(3),
                    leitor.GetString(4), leitor.GetString(5), leitor.GetString(6),
                    leitor.GetInt64(7), leitor.GetInt64(8),
                    leitor.IsDBNull(9) ? null : leitor.GetString(9)));
            }

        SomarConteudo(acertos, termo, limite, valvotraId, origem, localizacaoId, filtro);
        return acertos;
    }

    /// <summary>
    /// Assinatura guardada por item, entre os que já vieram do catálogo — voltar do acesso
    /// diferido pelo nome que já estava aqui, sem pedir a linha outra vez ao aparelho.
    /// </summary>
    internal IReadOnlyDictionary<string, string?> AssinaturasDe(
        string valvotraId, IReadOnlyCollection<string> rowKeys)
    {
        var acertos = new Dictionary<string, string?>(StringComparer.Ordinal);
        if (rowKeys.Count == 0) return acertos;

        var linhas = rowKeys.Distinct(StringComparer.Ordinal).ToArray();
        // O que entra no texto da consulta é o ÍNDICE da linha, nunca o que veio lá de fora.
        var nomes = string.Join(", ", linhas.Select((_, i) => "$rk" + Marcador(i)));

        using var comando = _store.Comando(
            $"SELECT row_key, assinatura FROM item_remoto WHERE valvotra_id = $aparelho AND row_key IN ({nomes});");
        comando.Parameters.AddWithValue("$aparelho", valvotraId);
        for (var i = 0; i < linhas.Length; i++)
            comando.Parameters.AddWithValue("$rk" + Marcador(i), linhas[i]);

        using var leitor = comando.ExecuteReader();
        while (leitor.Read())
            acertos[leitor.GetString(0)] = leitor.IsDBNull(1) ? null : leitor.GetString(1);

        return acertos;
    }

    /// <summary>
    /// O segundo índice. Em duas fases de propósito: os acertos de nome ficam na frente e
    /// o conteúdo só preenche as vagas que sobraram.
    /// </summary>
    private void SomarConteudo(
        List<AcertoDoCatalogo> acertos,
        string termo,
        int limite,
        string? valvotraId,
        string? origem,
        string? localizacaoId,
        FiltroDeConteudo filtro)
    {
        if (acertos.Count >= limite) return;

        var jaEsta = new HashSet<string>(
            acertos.Select(a => a.ValvotraId + "\0" + a.RowKey),
            StringComparer.Ordinal);

        // c traz o ranking do FTS; i traz o resto do acerto. Os filtros de aparelho, origem e
        // localização batem em item_remoto.
        var filtros = new List<string> { "c.conteudo_remoto MATCH $match" };
        if (valvotraId is not null) filtros.Add("i.valvotra_id = $aparelho");
        if (origem is not null) filtros.Add("i.origem = $origem");
        if (localizacaoId is not null) filtros.Add("i.localizacao_id = $localizacao");
        var clausulaDoFiltro = FamiliaDoArquivo.ClausulaSql(filtro, "i.titulo");
        if (clausulaDoFiltro is not null) filtros.Add(clausulaDoFiltro);

        using var comando = _store.Comando($$"""
            SELECT i.valvotra_id, i.row_key, i.titulo, i.caminho, i.origem,
                   i.localizacao_id, i.localizacao_nome, i.tamanho, i.modificado_em,
                   i.assinatura,
                   snippet(conteudo_remoto, 2, '', '', '…', 12)
            FROM conteudo_remoto c
            JOIN item_remoto i
              ON i.valvotra_id = c.valvotra_id AND i.row_key = c.row_key
            WHERE {{string.Join(" AND ", filtros)}}
            ORDER BY bm25(conteudo_remoto)
            LIMIT $limite;
            """);
        comando.Parameters.AddWithValue("$match", ExpressaoFts(termo));
        comando.Parameters.AddWithValue("$limite", limite - acertos.Count);
        if (valvotraId is not null) comando.Parameters.AddWithValue("$aparelho", valvotraId);
        if (origem is not null) comando.Parameters.AddWithValue("$origem", origem);
        if (localizacaoId is not null) comando.Parameters.AddWithValue("$localizacao", localizacaoId);

        using var leitor = comando.ExecuteReader();
        while (leitor.Read())
        {
            var valvotra = leitor.GetString(0);
            var rowKey = leitor.GetString(1);

            // Já achou pelo título — o trecho no meio do mesmo texto não é uma segunda linha.
            if (!jaEsta.Add(valvotra + "\0" + rowKey)) continue;

            acertos.Add(new AcertoDoCatalogo(
                valvotra, rowKey, leitor.GetString(2), leitor.GetString(3), leitor.GetString(4),
                leitor.GetString(5), leitor.GetString(6), leitor.GetInt64(7), leitor.GetInt64(8),
                leitor.IsDBNull(9) ? null : leitor.GetString(9),
                leitor.IsDBNull(10) ? "" : leitor.GetString(10),
                "conteudo"));
        }
    }

    /// <summary>
    /// O texto que o usuário escreveu não é uma expressão FTS — aspas e parênteses quebrariam
    /// a consulta, e "AND" em minúsculas uniria duas palavras em vez de dizer uma. Cada palavra
    /// vira uma frase literal (aspas dobradas); as com três letras ou mais ganham o "*", e é
    /// isso que dá o "tenh" → "tenho". Menos que isso, o asterisco vira acerto dentro de metade
    /// do dicionário.
    /// </summary>
    private static string ExpressaoFts(string termo)
    {
        var partes = termo
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Select(palavra =>
            {
                var frase = "\"" + palavra.Replace("\"", "\"\"") + "\"";
                return palavra.Length < MinimoParaPrefixo ? frase : frase + "*";
            });

        return string.Join(' ', partes);
    }

    /// <summary>
    /// Quantos itens cada aparelho tem no catálogo aqui, por ordem de aparelho.
    /// </summary>
    internal IReadOnlyList<(string ValvotraId, int Itens)> AparelhosComCatalogo()
    {
        using var comando = _store.Comando(
            "SELECT valvotra_id, COUNT(*) FROM item_remoto GROUP BY valvotra_id ORDER BY valvotra_id;");
        var linhas = new List<(string, int)>();
        using var leitor = comando.ExecuteReader();
        while (leitor.Read())
            linhas.Add((leitor.GetString(0), leitor.GetInt32(1)));
        return linhas;
    }

    private static string Escapar(string termo)
        => termo.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");

    internal static string Marcador(int i)
        => i.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
