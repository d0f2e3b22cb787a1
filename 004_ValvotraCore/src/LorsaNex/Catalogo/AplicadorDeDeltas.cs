/*
 * Applies batches of catalog changes from a peer onto the local SQLite tables, keyed by
 * `(valvotra_id, row_key)`, and records in `catalogo_par` the last version received for that peer.
 * `Aplicar` reads the current version through `VersaoDe` and applies nothing when the producer
 * asked for a resync, the list is empty, the batches skip a version, all of them were already
 * seen, or the first one leaves a gap. Otherwise one transaction writes every change, keeps the
 * full-text body rows in step with each item, and stores the new version, sync time and
 * generation. `ItensDe` and `TitulosDe` read the result back, and `Esquecer` erases everything
 * held for one peer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace LorsaNex.Catalogo;

/// <summary>Uma alteração desembrulhada do fio.</summary>
internal readonly record struct AlteracaoDoCatalogo(
    OperacaoDoCatalogo Operacao,
    string RowKey,
    string Titulo,
    string CaminhoRelativo,
    string? Assinatura,
    string Origem = AlteracaoDoCatalogo.Desconhecido, string LocalizacaoId = AlteracaoDoCatalogo.Desconhecido, string LocalizacaoNome = AlteracaoDoCatalogo.Desconhecido, long Tamanho = 0, long ModificadoEm = 0,
    EstadoDoCorpo Corpo = EstadoDoCorpo.NaoMudou
)
{
    /// <summary>"Não diz".</summary>
    internal const string Desconhecido = "";

    /// <summary>Remoção de um item conhecido — o produtor identifica, não o nome.</summary>
    internal static AlteracaoDoCatalogo Removido(string rowKey, string titulo, string caminho) =>
        new(OperacaoDoCatalogo.Removido, rowKey, titulo, caminho, null);
}

/// <summary>Desfecho de uma tentativa de aplicar um envelope.</summary>
internal readonly record struct ResultadoDaAplicacao(
    DesfechoDaAplicacao Desfecho, long VersaoFinal, long ProximaVersaoEsperada, int Aplicados)
{
    /// <summary>
    /// True only for `Aplicado`; the other outcomes return before the transaction opens and leave
    /// the store untouched.
    /// </summary>
    internal bool Avancou => Desfecho is DesfechoDaAplicacao.Aplicado;
}

/// <summary>
/// Aplica `CatalogoLote` sobre `item_remoto` — UPSERT/DELETE por `(valvotra_id,
/// row_key)` — em ordem crescente de versão, dentro de uma transação.
///
/// ★ A versão não retrocede: repetido, mais antigo ou lacunado → **nada
/// aplicado** e `Resync`. No pior caso a biblioteca envelhece até o próximo
/// ciclo cheio — mais caro, nunca errado.
/// </summary>
internal sealed class AplicadorDeDeltas(
    CatalogoStore store, Func<DateTimeOffset>? agora = null)
{
    private readonly CatalogoStore _store = store;
    /// <summary>
    /// Injectable clock; it only feeds `sincronizado_em`, written in Unix milliseconds.
    /// </summary>
    private readonly Func<DateTimeOffset> _agora = agora ?? (() => DateTimeOffset.UtcNow);

    internal long VersaoDe(string valvotraId)
    {
        using var comando = _store.Comando(
            "SELECT versao_recebida FROM catalogo_par WHERE valvotra_id = $id;");
        comando.Parameters.AddWithValue("$id", valvotraId);
        // A peer with no row, or a NULL column, reads as version 0, so the first batch it can
        // accept is version 1.
        return comando.ExecuteScalar() is { } valor and not DBNull
            ? Convert.ToInt64(valor, CultureInfo.InvariantCulture)
            : 0;
    }

    /// <summary>O produtor do catálogo aplicado por último. <c>""</c> nunca aplicou.</summary>
    internal string GeracaoDe(string valvotraId)
    {
        using var comando = _store.Comando(
            "SELECT geracao FROM catalogo_par WHERE valvotra_id = $id;");
        comando.Parameters.AddWithValue("$id", valvotraId);
        // A missing row or a NULL `geracao` both come back as "", which is what callers treat as
        // never applied.
        return comando.ExecuteScalar() as string ?? "";
    }

    /// <summary>
    /// Example: a stored version 7 gives 8; an unknown peer gives 1.
    /// </summary>
    internal long ProximaVersaoEsperada(string valvotraId) => VersaoDe(valvotraId) + 1;

    internal ResultadoDaAplicacao Aplicar(
        string valvotraId, IReadOnlyList<LoteDeAlteracoes> lotes, bool produtorPediuResync = false,
        string geracao = "")
    {
        var versaoAtual = VersaoDe(valvotraId);
        // Checked before the batches are even looked at, so a resync request discards any batches
        // sent with it.
        if (produtorPediuResync)
        {
            return new ResultadoDaAplicacao(
                DesfechoDaAplicacao.ResyncNecessario, versaoAtual, versaoAtual + 1, 0);
        }
        if (lotes.Count == 0)
        {
            return new ResultadoDaAplicacao(
                DesfechoDaAplicacao.NadaAFazer, versaoAtual, versaoAtual + 1, 0);
        }

        // Falta no meio da resposta: nada aplicado, vale a próxima resposta cheia.
        for (var indice = 1; indice < lotes.Count; indice++)
        {
            // Neighbouring batches must be consecutive. Versions 5, 6, 8 fail here, and so does
            // any list not in ascending order.
            if (lotes[indice].Versao != lotes[indice - 1].Versao + 1)
                return new ResultadoDaAplicacao(
                    DesfechoDaAplicacao.FaltamVersoes, versaoAtual, versaoAtual + 1, 0);
        }
        var primeira = lotes[0].Versao;
        var ultima = lotes[^1].Versao;
        // Example with current version 7: batches 5..7 are all old and give `NadaAFazer`. Batches
        // 6..9 pass, and 6 and 7 are written again. That is harmless only because every write is
        // an upsert or delete by `row_key`.
        if (ultima <= versaoAtual)
            return new ResultadoDaAplicacao(
                DesfechoDaAplicacao.NadaAFazer, versaoAtual, versaoAtual + 1, 0);
        // With current version 7, batches 9..10 would skip version 8, so the whole list is
        // refused.
        if (primeira > versaoAtual + 1)
            return new ResultadoDaAplicacao(
                DesfechoDaAplicacao.FaltamVersoes, versaoAtual, versaoAtual + 1, 0);

        var aplicados = 0;
        // If an exception escapes before `Commit`, disposing the transaction rolls it back, so no
        // partial batch or version bump is ever kept.
        using (var transacao = _store.Transacao())
        {
            // ★ O metadado de origem PRESERVA O CONHECIDO. Dois lotes da mesma
            // resposta podem falar do mesmo item — um cria, o outro atualiza com
            // o título — e o segundo não carrega a fonte. Sem o CASE, o
            // segundo lote zeraria o que o primeiro trouxe.
            using var upsert = _store.Comando(
                """
                INSERT INTO item_remoto
                    (valvotra_id, row_key, titulo, caminho, assinatura,
                     origem, localizacao_id, localizacao_nome, tamanho, modificado_em,
                     titulo_dobrado)
                VALUES ($id, $row_key, $titulo, $caminho, $assinatura,
                        $origem, $loc_id, $loc_nome, $tamanho, $modificado,
                        $dobrado)
                ON CONFLICT(valvotra_id, row_key) DO UPDATE SET
                    titulo         = excluded.titulo,
                    -- Anda junto com o título, sempre. Ver `DobraDeBusca`.
                    titulo_dobrado = excluded.titulo_dobrado,
                    caminho    = excluded.caminho,
                    assinatura = excluded.assinatura,
                    -- ★ METADADO DESCONHECIDO NÃO APAGA O CONHECIDO. Um UPDATE nasce em
                    -- `IndexContent`, que não conhece tamanho nem data — sem esta guarda,
                    -- um arquivo alterado perderia a Fonte que o ADD tinha trazido.
                    origem           = CASE WHEN excluded.origem = '' THEN item_remoto.origem ELSE excluded.origem END,
                    localizacao_id   = CASE WHEN excluded.localizacao_id = '' THEN item_remoto.localizacao_id ELSE excluded.localizacao_id END,
                    localizacao_nome = CASE WHEN excluded.localizacao_nome = '' THEN item_remoto.localizacao_nome ELSE excluded.localizacao_nome END,
                    tamanho          = CASE WHEN excluded.tamanho = 0 THEN item_remoto.tamanho ELSE excluded.tamanho END,
                    modificado_em    = CASE WHEN excluded.modificado_em = 0 THEN item_remoto.modificado_em ELSE excluded.modificado_em END;
                """, transacao);
            // Each command is prepared once and reused for every change, which is why each use
            // clears its parameters first.
            using var remover = _store.Comando(
                "DELETE FROM item_remoto WHERE valvotra_id = $id AND row_key = $row_key;", transacao);
            // The order matters: the first statement finds the full-text rows through
            // `conteudo_remoto_chave`, so the mapping rows must still exist when it runs.
            using var removerCorpo = _store.Comando(
                """
                DELETE FROM conteudo_remoto WHERE rowid IN (
                    SELECT fts_rowid FROM conteudo_remoto_chave
                    WHERE valvotra_id = $id AND row_key = $row_key);
                DELETE FROM conteudo_remoto_chave WHERE valvotra_id = $id AND row_key = $row_key;
                """, transacao);

            // Batches run in list order (already checked ascending), and changes inside a batch
            // run by `Sequencia`, so a later change to the same row key wins.
            foreach (var lote in lotes)
                foreach (var alteracao in lote.Alteracoes.OrderBy(a => a.Sequencia))
                {
                    if (alteracao.Operacao == OperacaoDoCatalogo.Removido)
                    {
                        // ★ Por `row_key` — idempotente: nada para remover = efeito nulo.
                        remover.Parameters.Clear();
                        remover.Parameters.AddWithValue("$id", valvotraId);
                        remover.Parameters.AddWithValue("$row_key", alteracao.RowKey);
                        remover.ExecuteNonQuery();
                        ApagarCorpo(removerCorpo, valvotraId, alteracao.RowKey);
                    }
                    else
                    {
                        upsert.Parameters.Clear();
                        upsert.Parameters.AddWithValue("$id", valvotraId);
                        upsert.Parameters.AddWithValue("$row_key", alteracao.RowKey);
                        upsert.Parameters.AddWithValue("$titulo", alteracao.Titulo);
                        // Gerado AQUI, não sai do fio: a receita é do valvotra.
                        upsert.Parameters.AddWithValue("$dobrado", DobraDeBusca.Dobrar(alteracao.Titulo));
                        upsert.Parameters.AddWithValue("$caminho", alteracao.Caminho);
                        // A null signature is written as SQL NULL, and the upsert has no guard on
                        // this column, so it also clears an earlier signature.
                        upsert.Parameters.AddWithValue("$assinatura", alteracao.Assinatura ?? (object)DBNull.Value);
                        upsert.Parameters.AddWithValue("$origem", alteracao.Origem);
                        upsert.Parameters.AddWithValue("$loc_id", alteracao.LocalizacaoId);
                        upsert.Parameters.AddWithValue("$loc_nome", alteracao.LocalizacaoNome);
                        // Zero size or time means unknown; the CASE in the upsert then keeps the
                        // stored value.
                        upsert.Parameters.AddWithValue("$tamanho", alteracao.Tamanho);
                        upsert.Parameters.AddWithValue("$modificado", alteracao.ModificadoEm);
                        upsert.ExecuteNonQuery();

                        // O corpo acompanha a troca da camada de cima: remove o que havia e,
                        // em substituição, grava o novo.
                        var removeCorpo = alteracao.Corpo == EstadoDoCorpo.Removido;
                        var gravaTexto = alteracao.Corpo == EstadoDoCorpo.Substituido && alteracao.Texto is not null;
                        // The body is touched only on `Removido`, or on `Substituido` with text
                        // present. `NaoMudou` leaves the indexed body as it was.
                        if (removeCorpo | gravaTexto)
                        {
                            ApagarCorpo(removerCorpo, valvotraId, alteracao.RowKey);
                            // A replacement with empty text clears the old body and inserts
                            // nothing, so the item ends up with no searchable body.
                            if (gravaTexto && alteracao.Texto!.Length > 0)
                            {
                                GravarCorpo(transacao, valvotraId, alteracao.RowKey, alteracao.Texto!);
                            }
                        }
                    }
                    // Counts every change processed, including deletes of rows that did not exist
                    // and upserts that changed nothing.
                    aplicados++;
                }

            // The earlier check guarantees `ultima > versaoAtual` here, so this always resolves to
            // `ultima`.
            var versaoNova = Math.Max(versaoAtual, ultima);
            // ★ O status ATESTA o último ciclo visto — inclusive um em dia. E a
            // geração só muda quando vem preenchida.
            using var anotar = _store.Comando(
                """
                INSERT INTO catalogo_par (valvotra_id, versao_recebida, sincronizado_em, geracao)
                VALUES ($id, $versao, $agora, $geracao)
                ON CONFLICT(valvotra_id) DO UPDATE SET
                    versao_recebida = excluded.versao_recebida,
                    sincronizado_em = excluded.sincronizado_em,
                    geracao = CASE WHEN excluded.geracao = ''
                                   THEN catalogo_par.geracao
                                   ELSE excluded.geracao END;
                """, transacao);
            anotar.Parameters.AddWithValue("$id", valvotraId);
            anotar.Parameters.AddWithValue("$versao", versaoNova);
            anotar.Parameters.AddWithValue("$agora", _agora().ToUnixTimeMilliseconds());
            // An empty generation keeps the stored one through the CASE in the upsert; a new peer
            // row simply gets "".
            anotar.Parameters.AddWithValue("$geracao", geracao);
            anotar.ExecuteNonQuery();
            // Commit TÃO ATÔMICO QUANTO O ENVELOPE: ou tudo ver ou nada ver.
            transacao.Commit();
        }
        // Re-reads the committed row instead of trusting `versaoNova`, so the returned version is
        // what the store actually holds.
        var versaoFinal = VersaoDe(valvotraId);
        return new ResultadoDaAplicacao(
            DesfechoDaAplicacao.Aplicado, versaoFinal, versaoFinal + 1, aplicados);
    }

    /// <summary>Quantos itens de um par estão materializados.</summary>
    internal int ItensDe(string valvotraId)
    {
        using var comando = _store.Comando(
            "SELECT count(*) FROM item_remoto WHERE valvotra_id = $id;");
        comando.Parameters.AddWithValue("$id", valvotraId);
        // `count(*)` always yields one row, so the scalar is never null here; a peer with no items
        // gives 0.
        return Convert.ToInt32(comando.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    internal IReadOnlyList<string> TitulosDe(string valvotraId)
    {
        using var comando = _store.Comando(
            "SELECT titulo FROM item_remoto WHERE valvotra_id = $id ORDER BY row_key;");
        comando.Parameters.AddWithValue("$id", valvotraId);
        var titulos = new List<string>();
        using var leitor = comando.ExecuteReader();
        while (leitor.Read()) titulos.Add(leitor.GetString(0));
        return titulos;
    }

    /// <summary>
    /// Shared by the removal path and the body replacement path, both passing the same reusable
    /// `removerCorpo` command.
    /// </summary>
    private static void ApagarCorpo(SqliteCommand comando, string valvotraId, string rowKey)
    {
        comando.Parameters.Clear();
        comando.Parameters.AddWithValue("$id", valvotraId);
        comando.Parameters.AddWithValue("$row_key", rowKey);
        comando.ExecuteNonQuery();
    }

    /// <summary>O texto novo, na mesma transação que o troca.</summary>
    private void GravarCorpo(SqliteTransaction transacao, string valvotraId, string rowKey, string texto)
    {
        // The second insert reads `last_insert_rowid()` from the first insert in this same
        // command. That links the new full-text row to its key, so the two statements must stay in
        // this order.
        using var comando = _store.Comando(
            """
            INSERT INTO conteudo_remoto (valvotra_id, row_key, corpo) VALUES ($id, $rk, $corpo);
            INSERT INTO conteudo_remoto_chave (fts_rowid, valvotra_id, row_key)
                VALUES (last_insert_rowid(), $id, $rk);
            """, transacao);
        comando.Parameters.AddWithValue("$id", valvotraId);
        comando.Parameters.AddWithValue("$rk", rowKey);
        comando.Parameters.AddWithValue("$corpo", texto);
        comando.ExecuteNonQuery();
    }

    /// <summary>
    /// Esquece um par (reset, revogação): corpos, materializados e versão.
    /// </summary>
    internal void Esquecer(string valvotraId)
    {
        // Deletes run in order: full-text rows first through the mapping, then the mapping, items
        // and the version row. Afterwards `VersaoDe` returns 0 and `GeracaoDe` returns "", so the
        // peer starts again from version 1.
        using var transacao = _store.Transacao();
        foreach (var sql in new[]
        {
            "DELETE FROM conteudo_remoto WHERE rowid IN (SELECT fts_rowid FROM conteudo_remoto_chave WHERE valvotra_id = $id);",
            "DELETE FROM conteudo_remoto_chave WHERE valvotra_id = $id;",
            "DELETE FROM item_remoto WHERE valvotra_id = $id;",
            "DELETE FROM catalogo_par WHERE valvotra_id = $id;",
        })
        {
            using var comando = _store.Comando(sql, transacao);
            comando.Parameters.AddWithValue("$id", valvotraId);
            comando.ExecuteNonQuery();
        }
        transacao.Commit();
    }
}
