using System.Text.Json;

namespace LorsaNex.Catalogo;

// Atende os pedidos de catálogo. A resposta direta precisa caber no teto
// da mensagem, contando os bytes reais já serializados; o que não cabe
// vai pela via de fragmentos cifrados.
//
// O lote que não cabe não é cortado pela metade: ele inteiro vai na
// próxima resposta.
//
// Sem confiança estabelecida com quem pediu, a resposta sai vazia.
internal sealed class AtendenteDeCatalogo
{
    // 184320 = 180 * 1024.
    private const int TetoDaMensagemBytes = 184_320;
    /// <summary>
    /// Passed to DeltasDesde as the change limit: the range stops adding batches once it reaches
    /// 500 changes, but a single larger batch still comes whole.
    /// </summary>
    private const int AlteracoesPorPedido = 500;
    private readonly Func<string> _valvotraId;
    private readonly Func<RegistroDeAlteracoes> _registro;
    private readonly Action<string>? _registrar;
    private readonly Func<ISeloDoCatalogo?> _seloAtual;
    private readonly Func<IReadOnlyCollection<string>,
        IReadOnlyDictionary<string, string>>? _corpos;
    private readonly int _tetoDoClaroBytes;
    private readonly int _alteracoesParaCompactar;
    private readonly Func<IReadOnlyList<LoteDeAlteracoes>,
        IReadOnlyList<LoteDeAlteracoes>>? _publicaveis;

    // O que cabe antes de fragmentar: 2 MB (= 2 * 1024 * 1024). O primeiro
    // lote vai sempre inteiro; os seguintes só enquanto couberem.
    private const int OrcamentoDeClaroBytes = 2 * 1024 * 1024;
    /// <summary>
    /// 24 * 1024 * 1024 = 25,165,824 bytes. A third of this, 8,388,608, is the per-version byte
    /// budget passed to the continuation, which equals OrcamentoDaContinuacao.
    /// </summary>
    internal const int TetoDoClaroBytes = 24 * 1024 * 1024;
    internal AtendenteDeCatalogo(Func<string> valvotraId,
                                  Func<RegistroDeAlteracoes> registro,
                                  Action<string>? registrar = null,
                                  ISeloDoCatalogo? selo = null,
                                  Func<IReadOnlyCollection<string>,
                                      IReadOnlyDictionary<string, string>>? corpos = null,
                                  Func<ISeloDoCatalogo?>? seloAtual = null,
                                  int tetoDoClaroBytes = TetoDoClaroBytes,
                                  int alteracoesParaCompactar = 10000,
                                  Func<IReadOnlyList<LoteDeAlteracoes>,
                                      IReadOnlyList<LoteDeAlteracoes>>? publicaveis = null)
    {
        _publicaveis = publicaveis;
        _tetoDoClaroBytes = tetoDoClaroBytes;
        _alteracoesParaCompactar = alteracoesParaCompactar;
        _valvotraId = valvotraId;
        _registro = registro;
        _registrar = registrar;
        // With no provider, the fixed seal is captured. It is read once per request, so every
        // check and the sealing within a request use the same instance.
        _seloAtual = seloAtual ?? (() => selo);
        _corpos = corpos;
    }

    // Deixa o pedido pronto para a fila de saída: o conteúdo selado para
    // quem pediu e partido em fragmentos.
    internal List<FragmentoDoCatalogo> Fragmentar(PedidoDeCatalogo pedido)
    {
        string eu = _valvotraId() ?? "";
        var selo = _seloAtual();
        var registro = _registro();
        // Read once, so the authenticated data and every fragment carry the same generation.
        var geracao = registro.Geracao;
        FaixaDeLotes faixa;
        try
        {
            faixa = registro.DeltasDesde(pedido.Desde, AlteracoesPorPedido);
        }
        catch (Exception e)
        {
            _registrar?.Invoke($"CATÁLOGO — {pedido.RequestId}: falhou ao montar " +
                               $"({e.GetType().Name}).");
            // A failure before the range exists reports version 0.
            return [Vazio(pedido, eu, "erro", 0)];
        }

        // Resync is answered before the trust check. That reply carries no content, only the final
        // version.
        if (faixa.PrecisaResync)
        {
            _registrar?.Invoke($"CATÁLOGO — {pedido.RequestId}: resync necessário " +
                               $"(pediu desde {pedido.Desde}).");
            return [Vazio(pedido, eu, "resync", faixa.VersaoFinal)];
        }

        // Past this check the seal is known to be non-null, which the sealing step below relies
        // on.
        if (selo == null || pedido.De.Length == 0 || !selo.Confiavel(pedido.De))
        {
            _registrar?.Invoke($"CATÁLOGO — {pedido.RequestId}: sem confiança " +
                               $"estabelecida com quem pediu; conteúdo NÃO enviado.");
            return [Vazio(pedido, eu, "sem_confianca", faixa.VersaoFinal)];
        }

        var lotes = faixa.Lotes
            .Select(l =>
            {
                // Only batches above the threshold (10,000 by default) are compacted, because
                // AlteracoesComEfeito joins against the whole history. If compaction fails, the
                // batch goes uncompacted.
                if (l.Alteracoes.Count <= _alteracoesParaCompactar)
                {
                    return l;
                }

                try
                {
                    var (comEfeito, totalDaVersao) = registro.AlteracoesComEfeito(l.Versao);
                    _registrar?.Invoke($"CATÁLOGO — {pedido.RequestId}: versão {l.Versao} tem {totalDaVersao} " +
                                       $"alteração(ões); {comEfeito.Count} mudam alguma coisa e só elas seguem " +
                                       $"({totalDaVersao - comEfeito.Count} repetem o estado anterior).");
                    return l with { Alteracoes = comEfeito };
                }
                catch (Exception e)
                {
                    _registrar?.Invoke($"CATÁLOGO — {pedido.RequestId}: não deu para separar as " +
                                       $"alterações com efeito da versão {l.Versao} ({e.GetType().Name}).");
                    return l;
                }
            })
            .ToList();
        // The filter runs after compaction. If it fails, nothing is sent rather than the
        // unfiltered list.
        if (_publicaveis != null)
        {
            try
            {
                lotes = _publicaveis(lotes).ToList();
            }
            catch (Exception e)
            {
                _registrar?.Invoke($"CATÁLOGO — {pedido.RequestId}: o índice não pôde ser conferido "
                    + $"({e.GetType().Name}); nada enviado.");
                return [Vazio(pedido, eu, "erro", faixa.VersaoFinal)];
            }
        }

        var noFio = new List<LoteNoFio>();
        noFio.AddRange(lotes.Select(ParaOFio));

        // Bodies are filled in before the budget is applied, so the estimate counts their text.
        // Example: 1,000 changes without text come to 200,000 estimated bytes, so about ten such
        // batches fit in 2,097,152.
        var lotesNoFio = CaberNoOrcamento(ComCorpos(noFio));
        // This is the real serialized size. The budget above counts characters, not UTF-8 bytes,
        // so the two can differ.
        byte[] claro = Fragmentacao.EmBytes(new PayloadDoCatalogo(lotesNoFio));
        var bytesNoFio = new Dictionary<string, long>();
        var muitoGrandes = new HashSet<long>();
        if (claro.Length > _tetoDoClaroBytes)
        {
            // Versão cujos textos passam do teto, ou que traz corpos novos
            // demais, sai só com metadados; os textos seguem pela continuação.
            foreach (var l in lotesNoFio)
            {
                long contribuicao = 0;
                foreach (var a in l.Alteracoes.Where(a => a.Texto != null))
                {
                    long b = BytesNoFio(a.Texto!);
                    // The same key may appear in several batches. The largest size is kept for the
                    // continuation budget.
                    bytesNoFio[a.RowKey] = Math.Max(b, bytesNoFio.GetValueOrDefault(a.RowKey));
                    contribuicao += b;
                }
                // 18 deferred bodies per version matches corposPorVersao in the continuation call
                // below.
                if (contribuicao > _tetoDoClaroBytes
                    || l.Alteracoes.Count(a => a.Corpo == 1) > 18)
                {
                    muitoGrandes.Add(l.Versao);
                }
            }
        }

        // When the payload is over the ceiling but no version was marked, it is sent as it is.
        if (claro.Length > _tetoDoClaroBytes && muitoGrandes.Count > 0)
        {
            int claroAntes = claro.Length;
            int continuando;
            try
            {
                // The continuation is written before the texts are stripped. If writing fails,
                // nothing is sent, so no text is removed from the reply without a continuation
                // recorded for it.
                continuando = muitoGrandes.Sum(v =>
                    registro.GarantirContinuacaoDosCorpos(v, corposPorVersao: 18,
                        bytesNoFio: rk => bytesNoFio.GetValueOrDefault(rk),
                        orcamentoPorVersao: _tetoDoClaroBytes / 3));
            }
            catch (Exception e)
            {
                _registrar?.Invoke($"CATÁLOGO — {pedido.RequestId}: versão {lotesNoFio[0].Versao} " +
                                   $"grande demais ({claroAntes} bytes claros) e a continuação dos textos não " +
                                   $"pôde ser gravada ({e.GetType().Name}); nada enviado.");
                return [Vazio(pedido, eu, "erro", faixa.VersaoFinal)];
            }

            lotesNoFio = SoMetadados(lotesNoFio, muitoGrandes);
            claro = Fragmentacao.EmBytes(new PayloadDoCatalogo(lotesNoFio));
            _registrar?.Invoke($"CATÁLOGO — {pedido.RequestId}: versão {lotesNoFio[0].Versao} grande demais ({claroAntes} bytes claros) " +
                               $"sai só com metadados ({claro.Length} bytes); os textos seguem em versões " +
                               $"posteriores ({continuando} arquivo(s) ganharam continuação agora).");
            // 64 * 1024 * 1024 = 67,108,864 bytes.
            if (claro.Length > 64 * 1024 * 1024)
            {
                // Mesmo sem os textos o conteúdo é grande demais: nada vai.
                _registrar?.Invoke($"CATÁLOGO — {pedido.RequestId}: ★ só os metadados da " +
                                   $"versão {lotesNoFio[0].Versao} passam do teto do consumidor; nada enviado.");
                return [Vazio(pedido, eu, "erro", faixa.VersaoFinal)];
            }
        }

        // The authenticated data binds sender, receiver, generation, final version and clear
        // length. Each fragment carries the same values.
        var (nonce, cifrado) = selo.Selar(claro,
            DadoAutenticado.De(eu, pedido.De, geracao, faixa.VersaoFinal, claro.Length),
            pedido.De);
        var pedacos = Fragmentacao.Partir(cifrado);
        // The whole payload is sealed once and then split, so every fragment shares one nonce.
        string b64Nonce = Convert.ToBase64String(nonce);

        _registrar?.Invoke($"CATÁLOGO — {pedido.RequestId}: {lotesNoFio.Count} lote(s), " +
                           $"{claro.Length} bytes claros → {cifrado.Length} cifrados " +
                           $"em {pedacos.Count} fragmento(s).");

        return pedacos.Select((p, i) => new FragmentoDoCatalogo(
            pedido.RequestId, eu, "ok", faixa.VersaoFinal, i, pedacos.Count, b64Nonce, p, claro.Length, geracao)).ToList();
    }

    // Bytes do texto como string JSON: já escapado, mais as duas aspas.
    internal static long BytesNoFio(string texto) =>
        System.Text.Json.JsonEncodedText.Encode(texto).EncodedUtf8Bytes.Length + 2;

    // Tira o texto de todas as alterações das versões indicadas, mantendo
    // o resto dos metadados; os textos seguem depois pela continuação.
    internal static List<LoteNoFio> SoMetadados(
        List<LoteNoFio> lotes, IReadOnlySet<long> versoes) =>
        lotes.Select(l => versoes.Contains(l.Versao)
            ? new LoteNoFio(l.Versao, new List<AlteracaoNoFio>(l.Alteracoes.Select(a =>
                a.Texto != null ? a with { Texto = null } : a)))
            : l).ToList();

    // Junta lotes inteiros enquanto couberem no orçamento estimado
    // (texto + 200 bytes por alteração). O primeiro lote entra sempre.
    private static List<LoteNoFio> CaberNoOrcamento(List<LoteNoFio> lotes)
    {
        var aceitos = new List<LoteNoFio>();
        long acumulado = 0;
        foreach (var l in lotes)
        {
            // Length counts UTF-16 characters, so this is only an estimate of bytes.
            long tamanho = l.Alteracoes.Sum(a => (a.Texto?.Length ?? 0) + 200L);
            // The Count > 0 guard lets the first batch in even when it alone exceeds the budget.
            if (aceitos.Count > 0 && acumulado + tamanho > OrcamentoDeClaroBytes) break;
            aceitos.Add(l);
            acumulado += tamanho;
        }
        return aceitos;
    }

    /// <summary>
    /// An empty reply is a single fragment (index 0 of 1) with no nonce, content, length or
    /// generation.
    /// </summary>
    private static FragmentoDoCatalogo Vazio(PedidoDeCatalogo pedido, string eu, string status,
                                             long versaoFinal)
    {
        return new FragmentoDoCatalogo(
            pedido.RequestId, eu, status, versaoFinal, 0, 1, "", "", 0, "");
    }

    // Preenche o texto das alterações que trazem corpo a partir do
    // registro de corpos.
    private List<LoteNoFio> ComCorpos(IReadOnlyList<LoteNoFio> lotes)
    {
        // With no body source, Texto stays null on every change.
        if (_corpos == null) return lotes.ToList();

        var pedidos = new HashSet<string>(
            lotes.SelectMany(l => l.Alteracoes).Where(a => a.Corpo == 1).Select(a => a.RowKey));
        if (pedidos.Count == 0) return lotes.ToList();

        // Keys missing from the returned dictionary keep Texto null.
        IReadOnlyDictionary<string, string> textos = _corpos(pedidos);

        return lotes.Select(l =>
        {
            long v = l.Versao;
            var comTexto = new List<AlteracaoNoFio>();
            comTexto.AddRange(l.Alteracoes.Select(a =>
                a.Corpo == 1 && textos.TryGetValue(a.RowKey, out var t)
                    ? a with { Texto = t }
                    : a));
            return new LoteNoFio(v, comTexto);
        }).ToList();
    }

    // É para mim? Comparação sem diferenciar maiúsculas de minúsculas.
    internal bool EhParaMim(PedidoDeCatalogo pedido)
    {
        string? eu = _valvotraId();
        // A null or empty id never matches any target.
        return eu is { Length: > 0 } && string.Equals(pedido.Target, eu, StringComparison.OrdinalIgnoreCase);
    }

    // Enche a resposta até o teto e devolve. Quando não cabem todos, a
    // resposta sai com os lotes que couberam, e o próximo pedido continua
    // de onde esta parou.
    internal RespostaDeCatalogo Atender(PedidoDeCatalogo pedido)
    {
        string eu = _valvotraId() ?? "";
        try
        {
            var faixa = _registro().DeltasDesde(pedido.Desde, AlteracoesPorPedido);
            if (faixa.PrecisaResync)
            {
                _registrar?.Invoke($"CATÁLOGO — {pedido.RequestId}: resync necessário " +
                                   $"(pediu desde {pedido.Desde}).");
                return new RespostaDeCatalogo(pedido.RequestId, eu, "resync", [], faixa.VersaoFinal, "");
            }

            var selo = _seloAtual();
            if (selo == null || pedido.De.Length == 0 || !selo.Confiavel(pedido.De))
            {
                _registrar?.Invoke($"CATÁLOGO — {pedido.RequestId}: sem confiança " +
                                   $"estabelecida com quem pediu; conteúdo NÃO enviado.");
                return new RespostaDeCatalogo(pedido.RequestId, eu, "sem_confianca", [], faixa.VersaoFinal, "");
            }

            // The direct path applies neither compaction nor bodies. Texto is always null here.
            var lotes = (_publicaveis?.Invoke(faixa.Lotes) ?? faixa.Lotes)
                .Select(ParaOFio)
                .ToList();

            return CaberNoTeto(pedido, eu, lotes, faixa.VersaoFinal);
        }
        catch (Exception e)
        {
            // Pedido mal formado não é caso para estourar o shell.
            _registrar?.Invoke($"CATÁLOGO — {pedido.RequestId}: falhou ao montar " +
                               $"({e.GetType().Name}).");
            // A failure anywhere, including after the range was built, reports version 0.
            return new RespostaDeCatalogo(pedido.RequestId, eu, "erro", [], 0, "");
        }
    }

    private RespostaDeCatalogo CaberNoTeto(PedidoDeCatalogo pedido, string eu,
                                           List<LoteNoFio> lotes, long versaoFinal)
    {
        // Each pass serializes the whole reply and, if it is too big, drops the last batch.
        // Dropping from the end keeps the versions contiguous from Desde, so the next request
        // resumes right after the last one sent.
        while (true)
        {
            var resposta = new RespostaDeCatalogo(pedido.RequestId, eu, "ok", lotes, versaoFinal, "");
            // Mede com o serializador gerado para esse tipo, o mesmo da saída.
            int bytes = JsonSerializer.SerializeToUtf8Bytes(
                resposta, CatalogoNoFioJson.Default.RespostaDeCatalogo).Length;
            if (bytes <= TetoDaMensagemBytes)
            {
                if (lotes.Count > 0)
                {
                    _registrar?.Invoke($"CATÁLOGO — {pedido.RequestId}: {lotes.Count} lote(s), " +
                                       $"até a versão {lotes[lotes.Count - 1].Versao}, {bytes} bytes.");
                }
                return resposta;
            }

            // Um lote sozinho que não cabe precisa da via de fragmentos.
            if (lotes.Count <= 1)
            {
                _registrar?.Invoke($"CATÁLOGO — {pedido.RequestId}: um lote sozinho não cabe " +
                                   $"na mensagem ({bytes} bytes). Precisa de fragmentação.");
                return new RespostaDeCatalogo(pedido.RequestId, eu, "lote_grande", [], versaoFinal, "");
            }

            // This mutates the caller's list.
            lotes.RemoveAt(lotes.Count - 1);
        }
    }

    // Da forma interna (enum) para o que vai no fio (int e uma lista por
    // lote). A ordem das alterações dentro do lote não muda.
    private LoteNoFio ParaOFio(LoteDeAlteracoes lote)
    {
        return new LoteNoFio(
            lote.Versao,
            new List<AlteracaoNoFio>(lote.Alteracoes.Select(a => new AlteracaoNoFio(
                a.Sequencia, (int)a.Operacao, a.RowKey, a.Titulo, a.Caminho, a.Assinatura,
                a.Origem, a.LocalizacaoId, a.LocalizacaoNome, a.Tamanho, a.ModificadoEm, (int)a.Corpo, null))));
    }
}
