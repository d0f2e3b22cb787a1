/*
 * Turns a text query into ranked image matches. It first checks availability and whether the
 * index's embedding space matches the model, then tokenizes the query, runs the text tower through
 * the coordinator, validates the vector, and scans the index by cosine. Expected failures become
 * an empty result carrying the reason, while cancellation always propagates. The tokenizer and the
 * index come from factories called during each search.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Valvotra.Core.Torre;

namespace Valvotra.Core.Visual;

/// <summary>
/// A fachada da busca por imagem: texto in, acertos out.
/// </summary>
public sealed class ServicoDeBuscaVisual
{
    /// <summary>Quantos acertos são devolvidos no máximo.</summary>
    public const int TetoDeResultados = 20;

    /// <summary>
    /// Um acerto abaixo disto não é "o melhor que deu" — é ruído, e mostrá-lo é enganar
    /// quem digitou.
    /// </summary>
    public const double PisoDeSimilaridade = 0.03;

    private readonly CoordenadorDeTorres _coordenador;
    private readonly Func<TokenizadorVisual> _tokenizador;
    /// <summary>
    /// A factory rather than an instance: each search asks it for the index at the moment the
    /// search runs.
    /// </summary>
    private readonly Func<IndiceVisualStore> _indice;
    private readonly DisponibilidadeVisual _disponibilidade;
    private readonly Action<string>? _registrar;

    public ServicoDeBuscaVisual(
        CoordenadorDeTorres coordenador,
        Func<TokenizadorVisual> tokenizador,
        Func<IndiceVisualStore> indice,
        DisponibilidadeVisual disponibilidade,
        Action<string>? registrar = null)
    {
        ArgumentNullException.ThrowIfNull(coordenador);
        ArgumentNullException.ThrowIfNull(disponibilidade);
        _coordenador = coordenador;
        _tokenizador = tokenizador;
        _indice = indice;
        _disponibilidade = disponibilidade;
        _registrar = registrar;
    }

    /// <summary>
    /// Texto in, acertos out. <paramref name="apenasPastas"/> são <c>DocumentFolders.Id</c>:
    /// nil → o banco inteiro; com ids → só aquelas pastas.
    /// </summary>
    public async Task<ResultadoDaBuscaVisual> BuscarAsync(
        string consulta,
        IReadOnlyCollection<string>? apenasPastas = null,
        CancellationToken ct = default)
    {
        // A blank query returns an empty result with a null reason before availability is checked,
        // so it does no work.
        if (string.IsNullOrWhiteSpace(consulta))
            return ResultadoDaBuscaVisual.Vazio();

        var motivo = _disponibilidade.MotivoDeIndisponibilidade();
        if (motivo is not null) return ResultadoDaBuscaVisual.Vazio(motivo);

        var relogio = Stopwatch.StartNew();
        try
        {
            var indice = _indice();

            // Dimensão e espaço batem, senão o cosseno é de mentira.
            var espaco = indice.EspacoDoIndice();
            // A mismatch is reported as a reason naming both spaces, and no comparison is
            // attempted.
            if (!CompatibilidadeDeEspaco.PodeCombinar(EmbeddingVisual.EspacoDoModeloCongelado, espaco))
            {
                return ResultadoDaBuscaVisual.Vazio(
                    $"o índice visual está no espaço '{espaco}' e esta torre fala "
                    + $"'{EmbeddingVisual.EspacoDoModeloCongelado}'");
            }

            var etapa = Stopwatch.StartNew();
            // The query is rewritten for the model and then tokenized to the model's fixed text
            // input length.
            var ids = _tokenizador().Ids64(ConsultaVisual.ParaOModelo(consulta), RegistroDeModelosVisuais.ComprimentoDaEntradaDeTexto);
            var tTokenizar = etapa.ElapsedMilliseconds;

            etapa.Restart();

            // VezDoModelo.Atual may be null. When it is present, Pedindo is signalled before the
            // request and Obtida is passed as the callback, so tInferir includes the wait as well
            // as the inference.
            var vez = VezDoModelo.Atual;
            vez?.Pedindo();
            var consultaVetor = await _coordenador.UsarEReterAsync<float[]>(
                TipoDeTorre.Texto, t => t.InferirIds(ids), true, ct,
                vez is null ? null : new Action(vez.Obtida)).ConfigureAwait(false);
            var tInferir = etapa.ElapsedMilliseconds;

            etapa.Restart();
            // A vector of the wrong length or containing NaN or infinity would make every cosine
            // meaningless, so it is rejected with a reason instead of being ranked.
            if (consultaVetor.Length != EmbeddingVisual.Dimensoes || EmbeddingVisual.TemNaNouInfinito(consultaVetor))
                return ResultadoDaBuscaVisual.Vazio("a torre de texto devolveu um vetor inválido");

            // Cancellation is checked once more after inference, before the possibly long scan.
            ct.ThrowIfCancellationRequested();
            var (acertos, comparados) = Ordenar(indice, consultaVetor, apenasPastas, ct);
            var tRanquear = etapa.ElapsedMilliseconds;

            _registrar?.Invoke(
                $"visual medicao — tokenizar={tTokenizar}ms vez+inferir={tInferir}ms " +
                $"ranquear={tRanquear}ms total={relogio.ElapsedMilliseconds}ms " +
                $"({comparados} comparados, {acertos.Count} acerto(s))");

            return new ResultadoDaBuscaVisual(
                acertos, comparados, relogio.ElapsedMilliseconds, null);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) when (
            ex is IndiceVisualIndisponivelException or
            EspacoDeEmbeddingIncompativelException or
            ErroDoModeloException or
            ErroDaTorreException or
            IOException or
            InvalidOperationException)
        {
            return ResultadoDaBuscaVisual.Vazio($"a busca visual falhou: {ex.Message}");
        }
    }

    /// <summary>
    /// O ranqueamento: percorre e ordena.
    /// </summary>
    internal static (IReadOnlyList<AcertoVisual> Acertos, int Comparados) Ordenar(
        IndiceVisualStore indice,
        float[] consulta,
        IReadOnlyCollection<string>? apenasPastas,
        CancellationToken ct)
    {
        var melhores = new List<AcertoVisual>();
        var comparados = 0;

        indice.Percorrer(apenasPastas, (rowKey, folderId, caminho, vetor) =>
        {
            // Cancellation is checked for each vector, so a long scan can stop partway through.
            ct.ThrowIfCancellationRequested();
            // The count includes every visited vector, even those later dropped. For example, 500
            // vectors with 3 above the floor give TotalComparado 500 and 3 hits.
            comparados++;

            var similaridade = EmbeddingVisual.Cosseno(consulta, vetor);
            // Because the test uses strict less-than, a similarity of 0.02 is dropped and exactly
            // 0.03 is kept. NaN is dropped as well.
            if (double.IsNaN(similaridade) || similaridade < PisoDeSimilaridade)
                return;

            melhores.Add(new AcertoVisual(rowKey, folderId, caminho, similaridade));
        });

        // Every hit that passed the floor is kept and then sorted once after the scan, using
        // OrdemVisual.Comparar.
        melhores.Sort(OrdemVisual.Comparar);
        return (melhores, comparados);
    }
}
