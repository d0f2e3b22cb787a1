using System.Diagnostics;

namespace Valvotra.Core.Visual;

/// <summary>
/// Grava no índice visual o vetor de cada foto candidata de uma pasta. Foto com a mesma
/// data e o mesmo tamanho já gravados é pulada; falha de leitura marca só aquela foto;
/// falha da torre sobe inteira e nenhuma foto fica marcada com defeito.
/// </summary>
internal sealed class IndexadorVisual
{
    private readonly IndiceVisualStore _indice;
    private readonly CoordenadorDeTorres _coordenador;
    private readonly IDecodificadorDeImagem _decodificador;

    public IndexadorVisual(IndiceVisualStore indice, CoordenadorDeTorres coordenador, IDecodificadorDeImagem decodificador)
    {
        _indice = indice;
        _coordenador = coordenador;
        _decodificador = decodificador;
    }

    /// <summary>Marcos da varredura, para o diário.</summary>
    public Action<string>? Marco { get; init; }

    /// <summary>Trava sob a qual a conferência do escopo e a gravação acontecem juntas.</summary>
    public object TravaDoEscopo { get; init; } = new();

    /// <summary>Falso quando as pastas mudaram depois que esta varredura começou.</summary>
    public Func<bool> AindaNoEscopo { get; init; } = () => true;

    /// <summary>
    /// Indexa os candidatos da pasta. Com <paramref name="confiavel"/>, as linhas da pasta
    /// que não estão entre os candidatos saem do índice; passagem incompleta não remove nada.
    /// </summary>
    public async Task<ProgressoVisual> IndexarPastaAsync(
        string folderId, IReadOnlyList<CandidatoVisual> candidatos, IProgress<ProgressoVisual>? progresso,
        CancellationToken ct, bool confiavel)
    {
        var relogio = Stopwatch.StartNew();
        int vistos = 0, indexados = 0, pulados = 0, falhas = 0, naoSuportados = 0, removidos = 0;
        ProgressoVisual Agora() => new(vistos, indexados, pulados, falhas, naoSuportados, removidos, relogio.ElapsedMilliseconds);

        var gravadas = _indice.LinhasDaPasta(folderId);
        var presentes = new HashSet<string>(StringComparer.Ordinal);
        foreach (var candidato in candidatos)
        {
            ct.ThrowIfCancellationRequested();
            vistos++;
            var rowKey = IndiceVisualStore.RowKey(candidato.FolderId, candidato.CaminhoRelativo);
            presentes.Add(rowKey);
            if (gravadas.TryGetValue(rowKey, out var linha)
                && linha.ModificadoEm == candidato.ModificadoEmUtc.Ticks && linha.Tamanho == candidato.Tamanho)
            {
                pulados++;
                progresso?.Report(Agora());
                continue;
            }

            float[] tensor;
            try { tensor = _decodificador.TensorDe(candidato.CaminhoAbsoluto); }
            catch (NotSupportedException)
            {
                naoSuportados++;
                Gravar(() => _indice.GravarSemVetor(candidato, EstadoVisual.NaoSuportado));
                progresso?.Report(Agora());
                continue;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                           or InvalidDataException or ArgumentException or FormatException)
            {
                if (falhas++ == 0) Marco?.Invoke($"pasta {folderId}: a primeira foto ilegível deu {ex.GetType().Name}");
                Gravar(() => _indice.GravarSemVetor(candidato, EstadoVisual.Falhou));
                progresso?.Report(Agora());
                continue;
            }

            var vetor = await _coordenador.UsarAsync(TipoDeTorre.Imagem, t => t.Inferir(tensor), false, ct).ConfigureAwait(false);
            if (CompatibilidadeDeEspaco.VetorEhUsavel(vetor, EmbeddingVisual.EspacoDoModeloCongelado, _indice.EspacoDoIndice()))
            {
                Gravar(() => _indice.GravarVetor(candidato, vetor, EmbeddingVisual.EspacoDoModeloCongelado));
                indexados++;
            }
            else
            {
                falhas++;
                Gravar(() => _indice.GravarSemVetor(candidato, EstadoVisual.Falhou));
            }
            progresso?.Report(Agora());
        }

        if (confiavel)
        {
            var orfas = gravadas.Keys.Where(k => !presentes.Contains(k)).ToList();
            if (orfas.Count > 0) Gravar(() => removidos = _indice.Remover(orfas));
        }
        var fechamento = Agora();
        progresso?.Report(fechamento);
        return fechamento;
    }

    // A escrita só vale dentro do escopo em que a varredura começou.
    private void Gravar(Action escrever)
    {
        lock (TravaDoEscopo)
        {
            if (!AindaNoEscopo()) throw new OperationCanceledException();
            escrever();
        }
    }
}
