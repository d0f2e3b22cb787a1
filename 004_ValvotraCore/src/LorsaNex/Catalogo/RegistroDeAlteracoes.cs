using System.Globalization;
using Microsoft.Data.Sqlite;

namespace LorsaNex.Catalogo;

/// <summary>O que <see cref="RegistroDeAlteracoes.DeltasDesde"/> devolve, já pronto para virar mensagem.</summary>
/// <param name="Lotes">Em ordem de versão, começando logo depois da que o pareado disse ter.</param>
/// <param name="VersaoFinal">A versão atual. Para o cliente saber até onde ficou.</param>
/// <param name="PrecisaResync">Não existe o que entregar em ordem (o histórico foi podado ou o pareado está além da versão atual) — tem de mandar o catálogo inteiro.</param>
/// <param name="LoteExcedeOLimite">Algum lote é maior que o limite.</param>
internal readonly record struct FaixaDeLotes(
    IReadOnlyList<LoteDeAlteracoes> Lotes,
    long VersaoFinal,
    bool PrecisaResync,
    bool LoteExcedeOLimite);

/// <summary>
/// O diário de versões do catálogo (tabelas <c>catalogo_versao</c>,
/// <c>catalogo_lote</c> e <c>catalogo_alteracao</c>).
///
/// Cada conjunto de alterações registrado vira uma versão nova. O lote, as
/// alterações e a versão nova são gravados na mesma transação.
/// </summary>
internal sealed class RegistroDeAlteracoes
{
    private readonly CatalogoStore _store;
    private readonly Func<DateTimeOffset> _agora;

    /// <summary>Tamanho máximo de uma continuação de transporte (.vcont): 8 MB.</summary>
    internal const long OrcamentoDaContinuacao = 8L * 1024 * 1024;

    internal RegistroDeAlteracoes(CatalogoStore store, Func<DateTimeOffset>? agora = null)
    {
        _store = store;
        _agora = agora ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>O GUID que fecha a identidade do catálogo (<c>catalogo_versao.geracao</c>).</summary>
    internal string Geracao => _store.Geracao;

    /// <summary>A versão atual do catálogo (monotônica; 0 no catálogo virgem).</summary>
    internal long VersaoAtual
    {
        // A missing row or unparsable value reads as 0.
        get => long.TryParse(_store.Escalar("SELECT versao FROM catalogo_versao WHERE id = 1;"),
            NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;
    }

    /// <summary>A menor versão ainda guardada no histórico (0 se não existe).</summary>
    internal long MenorVersaoDisponivel
    {
        // min() over an empty table yields NULL, which reads as 0. DeltasDesde treats that as no
        // history.
        get => long.TryParse(_store.Escalar("SELECT min(versao) FROM catalogo_lote;"),
            NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;
    }

    /// <summary>Quantos lotes (versões com efeito) estão guardados no histórico.</summary>
    internal long LotesNoHistorico
    {
        get => long.TryParse(_store.Escalar("SELECT count(*) FROM catalogo_lote;"),
            NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;
    }

    /// <summary>Quantas alterações individuais estão guardadas no histórico.</summary>
    internal long AlteracoesNoHistorico
    {
        get => long.TryParse(_store.Escalar("SELECT count(*) FROM catalogo_alteracao;"),
            NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;
    }

    /// <summary>
    /// Registra um conjunto de alterações do catálogo.
    /// </summary>
    /// <param name="alteracoes">As alterações — já compactadas, na ordem em que aconteceram.</param>
    /// <returns>A versão do catálogo depois do registro (igual à de antes em conjunto vazio).</returns>
    internal long Registrar(IReadOnlyList<AlteracaoDoCatalogo> alteracoes)
    {
        // An empty set creates no version. GarantirContinuacaoDosCorpos relies on this for its
        // final flush.
        if (alteracoes.Count == 0)
        {
            return VersaoAtual;
        }

        using var transacao = _store.Transacao();
        // The version is read through the same transaction as the inserts. If disposal happens
        // without Commit, everything here rolls back, including the version bump.
        var versao = VersaoAtualEm(transacao) + 1;
        var criadoEm = _agora().ToUnixTimeMilliseconds();

        using (var lote = _store.Comando(
            "INSERT INTO catalogo_lote (versao, criado_em, quantidade) VALUES ($v, $q, $n);",
            transacao))
        {
            lote.Parameters.AddWithValue("$v", versao);
            lote.Parameters.AddWithValue("$q", criadoEm);
            lote.Parameters.AddWithValue("$n", alteracoes.Count);
            lote.ExecuteNonQuery();
        }

        using (var inserir = _store.Comando(
            """
            INSERT INTO catalogo_alteracao
                (versao, sequencia, operacao, row_key, titulo, caminho, assinatura,
                 origem, localizacao_id, localizacao_nome, tamanho, modificado_em, corpo)
            VALUES ($versao, $seq, $operacao, $row_key, $titulo, $caminho, $assinatura,
                    $origem, $loc_id, $loc_nome, $tamanho, $modificado, $corpo);
            """, transacao))
        {
            for (var i = 0; i < alteracoes.Count; i++)
            {
                var alteracao = alteracoes[i];
                inserir.Parameters.Clear();
                inserir.Parameters.AddWithValue("$versao", versao);
                // Sequence is the 0-based position in the list. Alteracoes and AlteracoesComEfeito
                // read rows back in this order.
                inserir.Parameters.AddWithValue("$seq", i);
                inserir.Parameters.AddWithValue("$operacao", Texto(alteracao.Operacao));
                inserir.Parameters.AddWithValue("$row_key", alteracao.RowKey);
                inserir.Parameters.AddWithValue("$corpo", (int)alteracao.Corpo);
                inserir.Parameters.AddWithValue("$titulo", alteracao.Titulo);
                inserir.Parameters.AddWithValue("$caminho", alteracao.CaminhoRelativo);
                inserir.Parameters.AddWithValue("$assinatura", (object?)alteracao.Assinatura ?? DBNull.Value);
                inserir.Parameters.AddWithValue("$origem", alteracao.Origem);
                inserir.Parameters.AddWithValue("$loc_id", alteracao.LocalizacaoId);
                inserir.Parameters.AddWithValue("$loc_nome", alteracao.LocalizacaoNome);
                inserir.Parameters.AddWithValue("$tamanho", alteracao.Tamanho);
                inserir.Parameters.AddWithValue("$modificado", alteracao.ModificadoEm);
                inserir.ExecuteNonQuery();
            }
        }

        // The version counter moves last, in the same transaction as its batch and changes.
        using (var versionar = _store.Comando(
            "UPDATE catalogo_versao SET versao = $versao WHERE id = 1;", transacao))
        {
            versionar.Parameters.AddWithValue("$versao", versao);
            versionar.ExecuteNonQuery();
        }

        transacao.Commit();
        return versao;
    }

    /// <summary>
    /// As versões depois de <paramref name="tenhoAte"/>, em ordem, para o diff do cliente.
    ///
    /// Quando não existe versão consecutiva — <paramref name="tenhoAte"/> foi podado
    /// do histórico ou está além da versão atual — <c>PrecisaResync</c> pede o catálogo inteiro.
    /// </summary>
    /// <param name="limiteDeAlteracoes">Soma de alterações a partir da qual a faixa para de acumular lotes.</param>
    internal FaixaDeLotes DeltasDesde(long tenhoAte, int limiteDeAlteracoes = 500)
    {
        var versaoAtual = VersaoAtual;
        // A peer that claims more than exists cannot continue from here.
        if (tenhoAte > versaoAtual)
        {
            return new FaixaDeLotes([], versaoAtual, PrecisaResync: true, LoteExcedeOLimite: false);
        }

        if (tenhoAte == versaoAtual)
        {
            return new FaixaDeLotes([], versaoAtual, PrecisaResync: false, LoteExcedeOLimite: false);
        }

        var menor = MenorVersaoDisponivel;
        // Example: if the peer has 5, the earliest stored version must be at most 6. With menor =
        // 7, version 6 was pruned and a resync is needed. menor = 0 means no batches are stored,
        // while versaoAtual is still ahead.
        if (menor == 0 || tenhoAte + 1 < menor)
        {
            // O histórico não começa logo depois do que o pareado tem: resta o catálogo inteiro.
            return new FaixaDeLotes([], versaoAtual, PrecisaResync: true, LoteExcedeOLimite: false);
        }

        var lotes = new List<LoteDeAlteracoes>();
        var contados = 0;
        var excedeu = false;
        foreach (var (versao, criadoEm, quantidade) in LotesDepoisDe(tenhoAte))
        {
            // The first batch is always taken. Example, with limit 500: batches of 300, 150 and
            // 100 yield the first two (450), since the third would make 550. Batches of 300 and
            // 200 reach exactly 500 and stop.
            if (lotes.Count > 0 && contados + quantidade > limiteDeAlteracoes)
            {
                break;
            }

            lotes.Add(new LoteDeAlteracoes(versao, DateTimeOffset.FromUnixTimeMilliseconds(criadoEm),
                Alteracoes(versao)));
            // This counts from catalogo_lote.quantidade, not from the rows actually read.
            contados += quantidade;

            if (quantidade > limiteDeAlteracoes)
            {
                // Um lote sozinho já passa do limite: a faixa termina nele.
                excedeu = true;
                break;
            }

            if (contados >= limiteDeAlteracoes)
            {
                break;
            }
        }

        return new FaixaDeLotes(lotes, versaoAtual, PrecisaResync: false, LoteExcedeOLimite: excedeu);
    }

    /// <summary>Os lotes depois de uma versão, em ordem — cada um com o tamanho do seu conteúdo.</summary>
    private List<(long Versao, long CriadoEm, int Quantidade)> LotesDepoisDe(long tenhoAte)
    {
        var saida = new List<(long, long, int)>();
        using var comando = _store.Comando(
            "SELECT versao, criado_em, quantidade FROM catalogo_lote WHERE versao > $desde ORDER BY versao;");
        comando.Parameters.AddWithValue("$desde", tenhoAte);
        using var leitor = comando.ExecuteReader();
        while (leitor.Read())
        {
            saida.Add((leitor.GetInt64(0), leitor.GetInt64(1), leitor.GetInt32(2)));
        }

        return saida;
    }

    /// <summary>As alterações de uma versão, na ordem em que aconteceram.</summary>
    internal IReadOnlyList<AlteracaoDoLote> Alteracoes(long versao)
    {
        var saida = new List<AlteracaoDoLote>();
        using var comando = _store.Comando(
            """
            SELECT sequencia, operacao, row_key, titulo, caminho, assinatura,
                   origem, localizacao_id, localizacao_nome, tamanho, modificado_em, corpo
            FROM catalogo_alteracao
            WHERE versao = $versao
            ORDER BY sequencia;
            """);
        comando.Parameters.AddWithValue("$versao", versao);
        using var leitor = comando.ExecuteReader();
        while (leitor.Read())
        {
            saida.Add(new AlteracaoDoLote(
                leitor.GetInt32(0),
                Operacao(leitor.GetString(1)),
                leitor.GetString(2),
                leitor.GetString(3),
                leitor.GetString(4),
                leitor.IsDBNull(5) ? null : leitor.GetString(5),
                leitor.GetString(6),
                leitor.GetString(7),
                leitor.GetString(8),
                leitor.GetInt64(9),
                leitor.GetInt64(10),
                (EstadoDoCorpo)leitor.GetInt32(11),
                null));
        }

        return saida;
    }

    /// <summary>
    /// As alterações de uma versão, sem as atualizações que deixam a linha igual
    /// ao seu estado anterior no histórico (sem corpo novo e com todos os campos
    /// iguais). Alterações de uma chave que se repete no lote são sempre mantidas.
    /// O segundo valor é o total de alterações lidas da versão.
    /// </summary>
    internal (IReadOnlyList<AlteracaoDoLote> Mantidas, int Ocultas) AlteracoesComEfeito(long versao)
    {
        var lidas = new List<(AlteracaoDoLote Alteracao, bool SemEfeito)>();
        // The latest earlier row per key is packed as versao * 10,000,000 + sequencia. Example:
        // version 42, sequence 7 gives 420,000,007, which splits back into 42 and 7. IS treats
        // NULL as equal to NULL, and COALESCE makes a null signature equal to ''. Only updates
        // with corpo 0 can be marked; rows with no previous row, or whose previous row was a
        // delete, are always kept.
        using (var comando = _store.Comando(
            """
            WITH anterior AS (
                SELECT row_key, MAX(versao * 10000000 + sequencia) AS vs
                FROM catalogo_alteracao
                WHERE versao < $versao
                  AND row_key IN (SELECT row_key FROM catalogo_alteracao WHERE versao = $versao)
                GROUP BY row_key)
            SELECT a.sequencia, a.operacao, a.row_key, a.titulo, a.caminho, a.assinatura,
                   a.origem, a.localizacao_id, a.localizacao_nome, a.tamanho, a.modificado_em,
                   a.corpo,
                   (a.operacao = 'update' AND a.corpo = 0
                    AND p.row_key IS NOT NULL AND p.operacao <> 'delete'
                    AND p.titulo IS a.titulo AND p.caminho IS a.caminho
                    AND COALESCE(p.assinatura, '') IS COALESCE(a.assinatura, '')
                    AND p.origem IS a.origem AND p.localizacao_id IS a.localizacao_id
                    AND p.localizacao_nome IS a.localizacao_nome
                    AND p.tamanho IS a.tamanho AND p.modificado_em IS a.modificado_em) AS sem_efeito
            FROM catalogo_alteracao a
            LEFT JOIN anterior ON anterior.row_key = a.row_key
            LEFT JOIN catalogo_alteracao p
                   ON p.versao = anterior.vs / 10000000 AND p.sequencia = anterior.vs % 10000000
            WHERE a.versao = $versao
            ORDER BY a.sequencia;
            """))
        {
            comando.Parameters.AddWithValue("$versao", versao);
            using var leitor = comando.ExecuteReader();
            while (leitor.Read())
            {
                lidas.Add((new AlteracaoDoLote(
                    leitor.GetInt32(0),
                    Operacao(leitor.GetString(1)),
                    leitor.GetString(2),
                    leitor.GetString(3),
                    leitor.GetString(4),
                    leitor.IsDBNull(5) ? null : leitor.GetString(5),
                    leitor.GetString(6),
                    leitor.GetString(7),
                    leitor.GetString(8),
                    leitor.GetInt64(9),
                    leitor.GetInt64(10),
                    (EstadoDoCorpo)leitor.GetInt32(11),
                    null),
                    leitor.GetInt64(12) == 1L));
            }
        }

        if (lidas.Count >= 10_000_000L)
        {
            // Com tantas alterações a chave versao * 10000000 + sequencia deixa de
            // identificar a anterior, e sem_efeito não é confiável: nada se descarta.
            return ([.. lidas.Select(l => l.Alteracao)], lidas.Count);
        }

        // The previous state is taken only from earlier versions, not from earlier rows of the
        // same batch, so a key repeated within the batch keeps all of its rows.
        var repetidos = new HashSet<string>(
            lidas.GroupBy(l => l.Alteracao.RowKey).Where(g => g.Count() > 1).Select(g => g.Key));
        return ([.. lidas
            .Where(l => !l.SemEfeito || repetidos.Contains(l.Alteracao.RowKey))
            .Select(l => l.Alteracao)], lidas.Count);
    }

    /// <summary>
    /// Para cada corpo adiado da versão que nenhuma versão posterior substituiu
    /// ou apagou, registra de novo o estado mais recente da linha como corpo
    /// substituído, em versões novas limitadas por quantidade e por bytes.
    /// </summary>
    /// <param name="versao">A versão cujos corpos adiados são continuados.</param>
    /// <param name="corposPorVersao">Quantos corpos cabem em uma versão nova.</param>
    /// <param name="bytesNoFio">Tamanho no fio do corpo de uma linha;
    /// <c>null</c> conta 0 para todas.</param>
    /// <param name="orcamentoPorVersao">Teto de bytes por versão (<c>.vcont</c>: 8 MB).</param>
    /// <returns>Quantos corpos adiados foram continuados.</returns>
    internal int GarantirContinuacaoDosCorpos(long versao, int corposPorVersao, Func<string, long>? bytesNoFio = null, long orcamentoPorVersao = OrcamentoDaContinuacao)
    {
        // The lock is static, so it serializes continuations across every instance in the process,
        // including the Registrar calls inside it.
        lock (TravaDaContinuacao)
        {
            var adiados = new List<string>();
            // A row drops out once a later version has a row for the same key with corpo 1 or 2,
            // or a delete. Keys are listed once each, in order of their first appearance.
            using (var comando = _store.Comando(
                """
                SELECT a.row_key
                FROM catalogo_alteracao a
                WHERE a.versao = $versao AND a.corpo = 1
                  AND NOT EXISTS (
                      SELECT 1 FROM catalogo_alteracao b
                      WHERE b.row_key = a.row_key AND b.versao > $versao
                        AND (b.corpo IN (1, 2) OR b.operacao = 'delete'))
                GROUP BY a.row_key
                ORDER BY MIN(a.sequencia);
                """))
            {
                comando.Parameters.AddWithValue("$versao", versao);
                using var leitor = comando.ExecuteReader();
                while (leitor.Read())
                {
                    adiados.Add(leitor.GetString(0));
                }
            }

            // A version is closed before adding an item that would pass the byte budget, unless it
            // is empty, and is also closed when it reaches corposPorVersao. Example: 40 keys with
            // no byte sizes become versions of 18, 18 and 4. With an 8 MB budget and 3 MB each, it
            // becomes two per version. An item larger than the budget goes alone.
            var lote = new List<AlteracaoDoCatalogo>(corposPorVersao);
            var bytesDoLote = 0L;
            foreach (var rowKey in adiados)
            {
                var bytes = bytesNoFio?.Invoke(rowKey) ?? 0;
                if (lote.Count > 0 && bytesDoLote + bytes > orcamentoPorVersao)
                {
                    Registrar(lote);
                    lote.Clear();
                    bytesDoLote = 0;
                }

                lote.Add(EstadoMaisRecenteComCorpo(rowKey));
                bytesDoLote += bytes;
                if (lote.Count == corposPorVersao)
                {
                    Registrar(lote);
                    lote.Clear();
                    bytesDoLote = 0;
                }
            }

            // If the last group is empty, Registrar returns early and no version is created.
            Registrar(lote);
            // This counts keys continued, not versions created.
            return adiados.Count;
        }
    }

    private AlteracaoDoCatalogo EstadoMaisRecenteComCorpo(string rowKey)
    {
        using var comando = _store.Comando(
            """
            SELECT titulo, caminho, assinatura, origem, localizacao_id, localizacao_nome,
                   tamanho, modificado_em
            FROM catalogo_alteracao
            WHERE row_key = $row_key AND operacao <> 'delete'
            ORDER BY versao DESC, sequencia DESC
            LIMIT 1;
            """);
        comando.Parameters.AddWithValue("$row_key", rowKey);
        using var leitor = comando.ExecuteReader();
        leitor.Read();
        return new AlteracaoDoCatalogo(
            OperacaoDoCatalogo.Alterado,
            rowKey,
            leitor.GetString(0),
            leitor.GetString(1),
            leitor.IsDBNull(2) ? null : leitor.GetString(2),
            leitor.GetString(3),
            leitor.GetString(4),
            leitor.GetString(5),
            leitor.GetInt64(6),
            leitor.GetInt64(7),
            EstadoDoCorpo.Substituido);
    }

    // --- Confirmações dos pareados ---

    /// <summary>
    /// Marca que o pareado confirmou ter tudo até <paramref name="tenhoAte"/>. A
    /// confirmação guardada só avança; o momento da visita é sempre atualizado.
    /// </summary>
    internal void Confirmar(string valvotraId, long tenhoAte)
    {
        // max() keeps the confirmation from moving backwards. visto_em is overwritten on every
        // call.
        using var comando = _store.Comando(
            """
            INSERT INTO par_confirmado (valvotra_id, tenho_ate, visto_em)
            VALUES ($id, $ate, $agora)
            ON CONFLICT(valvotra_id) DO UPDATE SET
                tenho_ate = max(par_confirmado.tenho_ate, excluded.tenho_ate),
                visto_em  = excluded.visto_em;
            """);
        comando.Parameters.AddWithValue("$id", valvotraId);
        comando.Parameters.AddWithValue("$ate", tenhoAte);
        comando.Parameters.AddWithValue("$agora", _agora().ToUnixTimeMilliseconds());
        comando.ExecuteNonQuery();
    }

    /// <summary>O último <c>tenhoAte</c> confirmado por aquele pareado — <c>null</c> se nunca.</summary>
    internal long? Confirmado(string valvotraId)
    {
        using var comando = _store.Comando("SELECT tenho_ate FROM par_confirmado WHERE valvotra_id = $id;");
        comando.Parameters.AddWithValue("$id", valvotraId);
        return comando.ExecuteScalar() is { } v and not DBNull
            ? Convert.ToInt64(v, CultureInfo.InvariantCulture)
            : (long?)null;
    }

    /// <summary>Esquece um pareado; a poda deixa de preservar o histórico por ele.</summary>
    internal bool EsquecerPar(string valvotraId)
    {
        using var comando = _store.Comando("DELETE FROM par_confirmado WHERE valvotra_id = $id;");
        comando.Parameters.AddWithValue("$id", valvotraId);
        return comando.ExecuteNonQuery() > 0;
    }

    /// <summary>Os IDs dos pareados conhecidos, em ordem.</summary>
    internal IReadOnlyList<string> ParesConhecidos()
    {
        var saida = new List<string>();
        using var comando = _store.Comando("SELECT valvotra_id FROM par_confirmado ORDER BY valvotra_id;");
        using var leitor = comando.ExecuteReader();
        while (leitor.Read())
        {
            saida.Add(leitor.GetString(0));
        }

        return saida;
    }

    /// <summary>
    /// A poda do histórico: apaga as versões mais antigas, preservando
    /// <paramref name="reter"/> versões recentes.
    ///
    /// O piso nunca passa do menor <c>tenhoAte</c> confirmado pelos pareados.
    /// Piso 0 ou menor não poda nada.
    /// </summary>
    /// <returns>Quantos lotes foram apagados.</returns>
    internal int Podar(long reter = 10_000L)
    {
        // A negative reter counts as 0. Example: current 25,000, reter 10,000 gives piso 15,000.
        // If a peer confirmed 12,000, piso becomes 12,000; that peer then needs 12,001, which is
        // kept, so no resync occurs.
        var piso = VersaoAtual - Math.Max(0, reter);

        var confirmado = MenorConfirmado();
        if (confirmado is { } menor)
        {
            piso = Math.Min(piso, menor);
        }

        if (piso <= 0)
        {
            return 0;
        }

        using var transacao = _store.Transacao();
        // changes() reports only the most recent statement, so the lote delete must come last for
        // the count to be in batches.
        foreach (var sql in new[]
                 {
                     "DELETE FROM catalogo_alteracao WHERE versao <= $piso;",
                     "DELETE FROM catalogo_lote WHERE versao <= $piso;",
                 })
        {
            using var comando = _store.Comando(sql, transacao);
            comando.Parameters.AddWithValue("$piso", piso);
            comando.ExecuteNonQuery();
        }

        using var contagem = _store.Comando("SELECT changes();", transacao);
        var apagadas = Convert.ToInt32(contagem.ExecuteScalar(), CultureInfo.InvariantCulture);
        transacao.Commit();
        return apagadas;
    }

    /// <summary>O menor <c>tenhoAte</c> confirmado — <c>null</c> se ninguém confirmou.</summary>
    internal long? MenorConfirmado()
    {
        using var comando = _store.Comando("SELECT min(tenho_ate) FROM par_confirmado;");
        return comando.ExecuteScalar() is { } v and not DBNull
            ? Convert.ToInt64(v, CultureInfo.InvariantCulture)
            : (long?)null;
    }

    private long VersaoAtualEm(SqliteTransaction transacao)
    {
        using var comando = _store.Comando("SELECT versao FROM catalogo_versao WHERE id = 1;", transacao);
        // A NULL scalar converts to 0. DBNull would throw.
        return Convert.ToInt64(comando.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>O nome da operação na coluna do banco (<c>add</c>/<c>update</c>/<c>delete</c>).</summary>
    internal static string Texto(OperacaoDoCatalogo operacao) => operacao switch
    {
        OperacaoDoCatalogo.Adicionado => "add",
        OperacaoDoCatalogo.Alterado => "update",
        _ => "delete",
    };

    /// <summary>
    /// Any text other than add or update maps to Removido, mirroring Texto, which writes delete for
    /// anything else.
    /// </summary>
    internal static OperacaoDoCatalogo Operacao(string texto) => texto switch
    {
        "add" => OperacaoDoCatalogo.Adicionado,
        "update" => OperacaoDoCatalogo.Alterado,
        _ => OperacaoDoCatalogo.Removido,
    };

    // Uma continuação de corpos por vez no processo.
    private static readonly object TravaDaContinuacao = new();
}
