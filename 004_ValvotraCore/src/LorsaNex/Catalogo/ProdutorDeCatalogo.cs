namespace LorsaNex.Catalogo;

/// <summary>
/// Versiona o que mudou no índice. Enquanto um lote está aberto, cada alteração confirmada é acumulada nele, e quem abriu o lote o grava de uma vez como uma versão do registro.
/// Um lote que chega ao teto de alterações ou de mudanças de corpo é gravado na hora e segue aberto, e as alterações seguintes vão para a próxima versão.
/// </summary>
internal sealed class ProdutorDeCatalogo : IDisposable
{
    /// quantas alterações cabem em uma versão de um lote paginado.
    internal const int AlteracoesPorVersao = 150;
    /// quantas mudanças de corpo (corpo substituído) cabem em uma versão.
    internal const int ComCorpoPorVersao = 18;
    /// quantas alterações cabem em uma versão de um lote não paginado.
    internal const int AlteracoesPorEvento = 10000;

    private readonly CatalogoStore _store;
    private readonly RegistroDeAlteracoes _registro;
    private readonly bool _donoDoStore;
    private readonly Lock _trava = new();
    private List<AlteracaoDoCatalogo>? _lote;
    private bool _paginado;
    private int _comCorpo;

    internal ProdutorDeCatalogo(CatalogoStore store, bool donoDoStore = false)
    {
        _store = store;
        _registro = new RegistroDeAlteracoes(store);
        _donoDoStore = donoDoStore;
    }

    /// Produtor com o catálogo ao lado do índice (ou no caminho padrão, sem índice), dono do próprio store.
    internal static ProdutorDeCatalogo Ao(string? caminhoDoIndice) => new(
        new CatalogoStore(caminhoDoIndice is null
            ? CatalogoStore.CaminhoPadrao()
            : Path.Combine(Path.GetDirectoryName(caminhoDoIndice) ?? ".", "catalogo.sqlite")),
        donoDoStore: true);

    internal RegistroDeAlteracoes Registro => _registro;
    internal CatalogoStore Store => _store;
    internal string Caminho => _store.Caminho;

    /// Passa a receber as alterações confirmadas do índice.
    internal void Acompanhar(LorsaNex.Index.SearchIndexStore indice) => indice.AoAlterar = Registrar;

    /// Abre (ou continua) o lote; enquanto fica aberto, as alterações confirmadas são acumuladas nele, e sem lote aberto são ignoradas.
    internal void AbrirLote(bool paginado = false)
    {
        lock (_trava)
        {
            // Reopening an open lot keeps its pending changes and only switches the mode and the
            // body counter.
            _lote ??= [];
            _paginado = paginado;
            _comCorpo = 0;
        }
    }

    /// Fecha o lote e o grava como uma versão do registro; nulo com o lote vazio ou sem lote aberto.
    internal long? FecharLote()
    {
        List<AlteracaoDoCatalogo>? alteracoes;
        // The lot is detached under the lock, so changes confirmed after this point are ignored.
        // The write happens outside the lock.
        lock (_trava)
        {
            alteracoes = _lote;
            _lote = null;
        }

        return alteracoes is { Count: > 0 } ? _registro.Registrar(alteracoes) : null;
    }

    private void Registrar(AlteracaoDoCatalogo alteracao)
    {
        lock (_trava)
        {
            if (_lote is null)
            {
                return; // fora do caminho de indexação
            }
            _lote.Add(alteracao);
            _comCorpo += alteracao.Corpo == EstadoDoCorpo.Substituido ? 1 : 0;
            // Paged mode flushes at 150 changes and non-paged at 10000. Either mode also flushes
            // at the 18th replaced body, e.g. 18 changes that all replace bodies.
            if (_paginado
                ? _lote.Count < AlteracoesPorVersao && _comCorpo < ComCorpoPorVersao
                : _lote.Count < AlteracoesPorEvento && _comCorpo < ComCorpoPorVersao)
            {
                return;
            }

            // The version is written while the lock is still held. Changes arriving meanwhile
            // wait, so versions keep their arrival order.
            var parcial = _lote; // o lote segue aberto: as alterações que chegarem depois vão para a próxima versão
            _lote = [];
            _comCorpo = 0;
            _registro.Registrar(parcial);
        }
    }

    /// Publica em uma versão própria a remoção das chaves dadas; nulo sem chaves.
    internal long? PublicarLapides(IReadOnlyList<string> chaves)
    {
        if (chaves.Count == 0)
        {
            return null;
        }

        // Holding the lot's lock keeps this version from interleaving with a partial flush.
        // Removals carry empty path and signature.
        lock (_trava)
        {
            return _registro.Registrar([.. chaves.Select(c => AlteracaoDoCatalogo.Removido(c, "", ""))]);
        }
    }

    /// Quantas alterações o lote em aberto acumulou desde a última versão gravada.
    internal int NoLoteAberto
    {
        get
        {
            lock (_trava)
            {
                return _lote?.Count ?? 0;
            }
        }
    }

    public void Dispose()
    {
        // Only a store created by this producer, as through Ao, is disposed. A store passed in
        // stays open.
        if (_donoDoStore)
        {
            _store.Dispose();
        }
    }
}
