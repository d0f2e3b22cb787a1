namespace LorsaNex.Watching;

/// <summary>
/// Junta os eventos crus do sistema de arquivos (o que estoura na rajada de uma
/// extracção, de um npm install, de um git checkout) em mudanças estáveis: um caminho
/// só sai quando ficou em silêncio por pelo menos o período de quietude (o gravador já
/// terminou de mexer nele). Um teto de idade evita que um arquivo que nunca para de mudar
/// fique preso para sempre. Conjunto limitado: acima do teto de pendentes, em vez de crescer
/// sem limite, ele vira um único sinal de estouro e começa do zero. Puro e sem relógio
/// interno: quem chama passa o instante (UTC) — por Note() (um evento) e por
/// Drain() (o tique periódico). Sem Thread, sem Timer: o relógio é do chamador.
/// </summary>
internal sealed class ChangeCoalescer
{
    /// <summary>
    /// With the defaults, 2 s of silence releases a path, and 30 s after its first event releases
    /// it regardless.
    /// </summary>
    internal static readonly TimeSpan DefaultQuietPeriod = TimeSpan.FromSeconds(2);
    internal static readonly TimeSpan DefaultMaximumAge = TimeSpan.FromSeconds(30);
    internal const int DefaultCapacity = 50000;

    private readonly TimeSpan _quietude;
    private readonly TimeSpan _idadeMaxima;
    private readonly int _capacidade;
    /// <summary>
    /// Only TakeOverflow resets this; Clear and Drain leave it set.
    /// </summary>
    private bool _transbordou;

    // OrdinalIgnoreCase: em Windows o mesmo arquivo vem com caixas diferentes; o mapa
    // não pode tratar os dois como entradas separadas.
    private readonly Dictionary<string, Entrada> _pendentes =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Capacidade é injetável: o teste cravando a fronteira não faria 50.000 eventos.</summary>
    internal ChangeCoalescer(TimeSpan? quietPeriod = null, TimeSpan? maximumAge = null,
                             int capacity = DefaultCapacity)
    {
        _quietude = quietPeriod ?? DefaultQuietPeriod;
        _idadeMaxima = maximumAge ?? DefaultMaximumAge;
        // Capacity is not checked. With 0 or less, every new path triggers the overflow.
        _capacidade = capacity;
    }

    internal int PendingCount => _pendentes.Count;

    /// <summary>Lê e apaga o sinal de estouro.</summary>
    internal bool TakeOverflow()
    {
        var ha = _transbordou;
        _transbordou = false;
        return ha;
    }

    /// <summary>O estouro que veio de fora é armado aqui.</summary>
    internal void NoteOverflow() => _transbordou = true;

    internal void Note(FileChange change, DateTime now)
    {
        // Quando ESTE caminho morre ou é um diretório tocado, os pendentes que moram debaixo
        // dele saem junto. O separador encerra o prefixo — `node_modules` não leva o irmão
        // `node_modules-extra`.
        if (change.Kind is FileChangeKind.PathRemoved or FileChangeKind.DirectoryTouched)
            RemoverDescendentes(change.Path);

        // Descendants were already dropped above, but the path itself stays and merges here. Known
        // paths update even at capacity. Removed then recreated merges to FileTouched, and any
        // pair Fundir does not list takes the newer kind.
        if (_pendentes.TryGetValue(change.Path, out var ja))
            // Um caminho só; tipo fundido, o mais pessimista vence. PrimeiroVisto SEMPRE o mais
            // antigo — o teto de idade depende dele.
            _pendentes[change.Path] = ja with
            {
                Tipo = Fundir(ja.Tipo, change.Kind),
                UltimoVisto = now,
            };
        else if (_pendentes.Count >= _capacidade)
        {
            // Teto atingido: esvaziar e sinalizar o estouro, em vez de guardar mais caminhos.
            _pendentes.Clear();
            // The arriving change is not stored either, so after an overflow nothing is pending at
            // all.
            _transbordou = true;
        }
        else
            _pendentes[change.Path] = new Entrada(change.Kind, now, now);
    }

    /// <summary>
    /// Entrega, em ordem determinística (pais antes das folhas), os pendentes maduros: os
    /// que ficaram quietude de silêncio, ou que passaram da idade máxima.
    /// </summary>
    internal IReadOnlyList<FileChange> Drain(DateTime now)
    {
        if (_pendentes.Count == 0)
            return [];

        var maduros = new List<FileChange>();
        // Example with the defaults: a file touched every second from t=0 never gets 2 s of quiet,
        // but leaves at t=30 by age.
        foreach (var (caminho, ent) in _pendentes)
            if (now - ent.UltimoVisto >= _quietude
                || now - ent.PrimeiroVisto >= _idadeMaxima)
                maduros.Add(new FileChange(caminho, ent.Tipo));

        // Removal is a second pass, because changing a Dictionary while enumerating it throws.
        foreach (var alteracao in maduros)
            _pendentes.Remove(alteracao.Path);

        // Precedência dupla:
        //   1) o TIPO manda — um diretório tocado vem antes de qualquer outra mudança;
        //   2) o CAMINHO desempata, OrdinalIgnoreCase — o pai antes do que mora debaixo dele,
        //      `a/z` antes de `b`.
        return [.. maduros
            .OrderBy(alteracao => alteracao.Kind == FileChangeKind.DirectoryTouched ? 0 : 1)
            .ThenBy(alteracao => alteracao.Path, StringComparer.OrdinalIgnoreCase)];
    }

    internal void Clear() => _pendentes.Clear();

    /// <summary>O caminho morreu e os filhos vieram atrás dele: os filhos morreram com ele.</summary>
    private void RemoverDescendentes(string caminhoDoDiretorio)
    {
        // A path that already ends in the separator is used as is, so the prefix never carries two
        // separators.
        var prefixo = caminhoDoDiretorio.EndsWith(Path.DirectorySeparatorChar)
            ? caminhoDoDiretorio
            : caminhoDoDiretorio + Path.DirectorySeparatorChar;
        // ToList copies the matching keys first, because the dictionary cannot change under its
        // own enumeration.
        foreach (var pendente in _pendentes.Keys.Where(
            chave => chave.StartsWith(prefixo, StringComparison.OrdinalIgnoreCase)).ToList())
            _pendentes.Remove(pendente);
    }

    /// <summary>Ordem pessimista: remoção vence criação; diretório vence arquivo.</summary>
    private static FileChangeKind Fundir(FileChangeKind existente, FileChangeKind chegada) =>
        (existente, chegada) switch
        {
            (FileChangeKind.FileTouched or FileChangeKind.PathRemoved, FileChangeKind.PathRemoved) =>
                FileChangeKind.PathRemoved,
            (FileChangeKind.PathRemoved, FileChangeKind.FileCreated or FileChangeKind.FileTouched) =>
                FileChangeKind.FileTouched,
            (FileChangeKind.DirectoryTouched, FileChangeKind.FileTouched) =>
                FileChangeKind.DirectoryTouched,
            (FileChangeKind.DirectoryTouched, FileChangeKind.FileCreated) =>
                FileChangeKind.DirectoryTouched,
            _ => chegada,
        };

    /// <summary>
    /// This is a value type. Note stores a with-copy instead of changing the entry in place.
    /// </summary>
    private readonly record struct Entrada(
        FileChangeKind Tipo, DateTime PrimeiroVisto, DateTime UltimoVisto);
}
