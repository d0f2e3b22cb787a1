/*
 * Loads the SigLIP 2 image and text towers as CPU ONNX Runtime sessions and runs them. Carregar
 * finds the model file through the injected delegate, builds the session and wraps it in a
 * TorreOnnx. The TorreOnnx constructor reads the input and output names from the session metadata,
 * and it rejects the model if they don't fit. Inferir and InferirIds build tensors in the element
 * type the model declares and send them through Rodar, which returns a plain float array. Every
 * returned tower holds a callback into the factory, so the factory's live count drops when the
 * tower is disposed.
 */
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using Valvotra.Core.Visual;

namespace Valvotra.Core.Torre;

/// <summary>
/// Faz nascer as torres do SigLIP 2 no ONNX Runtime (CPU), a partir dos artefatos instalados
/// pelo <see cref="GerenciadorDeModelosVisuais"/>. Cada torre é uma sessão; a fábrica conta as
/// vivas, que o <see cref="CoordenadorDeTorres"/> confere antes de carregar outra.
/// </summary>
internal sealed class FabricaDeTorresOnnx : IFabricaDeTorres
{
    private readonly Func<string, string?> _caminhoDoArtefato;
    /// <summary>
    /// Counts towers that were returned and not yet disposed; it goes up only after a tower is
    /// built and down only through Descartada.
    /// </summary>
    private int _vivas;
    /// <summary>
    /// High-water mark of _vivas; it only ever rises.
    /// </summary>
    private int _maximo;

    /// <param name="caminhoDoArtefato">Onde mora cada artefato instalado (a pasta ou o próprio
    /// arquivo), ou <c>null</c> quando ele não está instalado.</param>
    public FabricaDeTorresOnnx(Func<string, string?> caminhoDoArtefato)
    {
        _caminhoDoArtefato = caminhoDoArtefato;
    }

    public int SessoesVivas => Volatile.Read(ref _vivas);

    public int MaximoDeSessoesVivas => Volatile.Read(ref _maximo);

    public ITorreVisual Carregar(TipoDeTorre tipo)
    {
        // Maps the tower type to its artifact name and to the file name looked up inside that
        // artifact's folder.
        var (artefato, arquivo) = tipo switch
        {
            TipoDeTorre.Imagem => (RegistroDeModelosVisuais.ArtefatoImagem, RegistroDeModelosVisuais.ArquivoImagem),
            TipoDeTorre.Texto => (RegistroDeModelosVisuais.ArtefatoTexto, RegistroDeModelosVisuais.ArquivoTexto),
            _ => throw new ArgumentOutOfRangeException(nameof(tipo), tipo, "não há torre desse tipo"),
        };
        var caminho = _caminhoDoArtefato(artefato)
                      ?? throw new InvalidOperationException($"o artefato {artefato} não está instalado");
        // The delegate may return a folder, which gets the file name appended, or the file itself,
        // which is used as-is.
        if (Directory.Exists(caminho)) caminho = Path.Combine(caminho, arquivo);
        if (!File.Exists(caminho)) throw new FileNotFoundException($"a torre {tipo} não está em {caminho}", caminho);

        // The options are disposed in the finally whether the session constructor succeeds or
        // throws.
        var opcoes = new SessionOptions { GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL };
        // Only the image tower gets a thread count derived from the processor count; the text
        // tower keeps the runtime default.
        if (tipo == TipoDeTorre.Imagem)
            opcoes.IntraOpNumThreads = RegistroDeModelosVisuais.ThreadsDaTorreDeImagem(Environment.ProcessorCount);
        InferenceSession sessao;
        try { sessao = new InferenceSession(caminho, opcoes); }
        finally { opcoes.Dispose(); }

        TorreOnnx torre;
        // If the constructor rejects the model's inputs or outputs, the session is freed here and
        // the counter is never incremented.
        try { torre = new TorreOnnx(tipo, sessao, Descartada); }
        catch { sessao.Dispose(); throw; }

        var vivas = Interlocked.Increment(ref _vivas);
        int maximo;
        // Lock-free raise of the maximum, retried only when another thread changed it in between.
        // Example: _maximo is 2 and two threads get 3 and 4; if 4 is written first, the thread
        // holding 3 rereads 4 and stops without lowering it.
        while (vivas > (maximo = Volatile.Read(ref _maximo))
               && Interlocked.CompareExchange(ref _maximo, vivas, maximo) != maximo) { }
        return torre;
    }

    /// <summary>
    /// Handed to each tower, which calls it at most once, from its first Dispose.
    /// </summary>
    private void Descartada() => Interlocked.Decrement(ref _vivas);
}

/// <summary>
/// Uma torre carregada: a sessão ONNX e os nomes da entrada e da saída que ela usa.
/// <para>Convenções da exportação ONNX do SigLIP 2 (base, patch 16, 224): a torre de imagem
/// recebe <c>pixel_values</c> <c>[1, 3, 224, 224]</c>; a de texto, <c>input_ids</c>
/// <c>[1, 64]</c> (com <c>attention_mask</c> toda em 1 e <c>position_ids</c> 0…63 quando a
/// exportação as pede). A saída é o vetor agregado de 768 floats (<c>image_embeds</c>/
/// <c>text_embeds</c>, senão <c>pooler_output</c>, senão a primeira saída <c>[1, 768]</c>),
/// sem normalizar: quem compara usa o cosseno. Entradas e saídas em fp16 são convertidas.</para>
/// </summary>
internal sealed class TorreOnnx : ITorreVisual
{
    private readonly InferenceSession _sessao;
    private readonly Action _aoDescartar;
    private readonly string _entrada;
    private readonly string _saida;
    /// <summary>
    /// Null when the text export does not declare attention_mask; InferirIds then sends no mask.
    /// </summary>
    private readonly string? _mascara;
    /// <summary>
    /// Null when the text export does not declare position_ids.
    /// </summary>
    private readonly string? _posicoes;
    /// <summary>
    /// 0 while live and 1 once disposed; set atomically in Dispose.
    /// </summary>
    private int _descartada;

    public TipoDeTorre Tipo { get; }

    internal TorreOnnx(TipoDeTorre tipo, InferenceSession sessao, Action aoDescartar)
    {
        Tipo = tipo;
        _sessao = sessao;
        _aoDescartar = aoDescartar;

        var entradas = sessao.InputMetadata;
        if (tipo == TipoDeTorre.Imagem)
        {
            // The image tower must declare exactly one input, whatever its name.
            if (entradas.Count != 1)
                throw new ErroDoModeloException("a torre de imagem pede " + entradas.Count + " entradas: " + string.Join(", ", entradas.Keys));
            _entrada = entradas.Keys.First();
        }
        else
        {
            // Prefers input_ids, otherwise accepts a single input of any name. Any other extra
            // input besides attention_mask and position_ids rejects the model at load time.
            _entrada = entradas.ContainsKey("input_ids") ? "input_ids"
                : entradas.Count == 1 ? entradas.Keys.First()
                : throw new ErroDoModeloException("a torre de texto não tem input_ids: " + string.Join(", ", entradas.Keys));
            foreach (var nome in entradas.Keys)
            {
                if (nome == _entrada) continue;
                if (nome == "attention_mask") _mascara = nome;
                else if (nome == "position_ids") _posicoes = nome;
                else throw new ErroDoModeloException("a torre de texto pede uma entrada desconhecida: " + nome);
            }
        }
        _saida = EscolherSaida(tipo, sessao.OutputMetadata);
    }

    /// <summary>
    /// Tries the type-specific names in order first. It then falls back to the first output, in
    /// dictionary order, whose shape is two-dimensional with the second dimension equal to
    /// Dimensao, and throws if none matches.
    /// </summary>
    internal static string EscolherSaida(TipoDeTorre tipo, IReadOnlyDictionary<string, NodeMetadata> saidas)
    {
        var preferidas = tipo == TipoDeTorre.Imagem
            ? new[] { "image_embeds", "pooler_output", "embeddings" }
            : new[] { "text_embeds", "pooler_output", "embeddings" };
        foreach (var nome in preferidas)
            if (saidas.ContainsKey(nome)) return nome;
        foreach (var par in saidas)
            if (par.Value.Dimensions.Length == 2 && par.Value.Dimensions[1] == RegistroDeModelosVisuais.Dimensao) return par.Key;
        throw new ErroDoModeloException("a torre não tem saída de " + RegistroDeModelosVisuais.Dimensao
                                        + " dimensões: " + string.Join(", ", saidas.Keys));
    }

    public float[] Inferir(ReadOnlySpan<float> entrada)
    {
        if (Tipo != TipoDeTorre.Imagem) throw new InvalidOperationException("a torre de texto não recebe pixels");
        const int lado = PreprocessoVisual.Lado;
        // The pixel count must be exactly 3·Lado·Lado; with Lado 224 that is 150,528 floats.
        if (entrada.Length != 3 * lado * lado)
            throw new ArgumentException($"esperado 3×{lado}×{lado} = {3 * lado * lado} floats, veio {entrada.Length}", nameof(entrada));
        // The tensor type follows the model's declared input, so an fp16 export gets its pixels
        // converted.
        using var valor = Tensor(_sessao.InputMetadata[_entrada].ElementDataType, entrada, [1, 3, lado, lado]);
        return Rodar([_entrada], [valor]);
    }

    public float[] InferirIds(ReadOnlySpan<long> ids)
    {
        if (Tipo != TipoDeTorre.Texto) throw new InvalidOperationException("a torre de imagem não recebe texto");
        // The shape is [1, n] with n taken from the ids, with no padding here; the caller decides
        // the length.
        long[] forma = [1, ids.Length];
        var nomes = new List<string> { _entrada };
        var valores = new List<OrtValue>();
        // The finally disposes every OrtValue created so far, even if a later one fails to build
        // or the run throws.
        try
        {
            valores.Add(Inteiros(_sessao.InputMetadata[_entrada].ElementDataType, ids, forma));
            if (_mascara is not null)
            {
                // A mask of all ones marks every id as a real token.
                var uns = new long[ids.Length];
                for (int i = 0; i < uns.Length; i++) uns[i] = 1;
                nomes.Add(_mascara);
                valores.Add(Inteiros(_sessao.InputMetadata[_mascara].ElementDataType, uns, forma));
            }
            if (_posicoes is not null)
            {
                var posicoes = new long[ids.Length];
                // Positions run from 0 to n−1; for 64 ids that is 0…63.
                for (int i = 0; i < posicoes.Length; i++) posicoes[i] = i;
                nomes.Add(_posicoes);
                valores.Add(Inteiros(_sessao.InputMetadata[_posicoes].ElementDataType, posicoes, forma));
            }
            return Rodar(nomes, valores);
        }
        finally
        {
            foreach (var v in valores) v.Dispose();
        }
    }

    private float[] Rodar(IReadOnlyCollection<string> nomes, IReadOnlyCollection<OrtValue> valores)
    {
        // Refuses to run after Dispose instead of touching a freed session.
        if (Volatile.Read(ref _descartada) != 0) throw new ObjectDisposedException(nameof(TorreOnnx));
        using var opcoes = new RunOptions();
        // Asks the session only for the chosen output.
        using var saidas = _sessao.Run(opcoes, nomes, valores, [_saida]);
        var saida = saidas[0];
        var info = saida.GetTensorTypeAndShape();
        // Copied into a new array because the output values are disposed when the method returns.
        var vetor = new float[info.ElementCount];
        switch (info.ElementDataType)
        {
            case TensorElementType.Float:
                saida.GetTensorDataAsSpan<float>().CopyTo(vetor);
                break;
            case TensorElementType.Float16:
                var meias = saida.GetTensorDataAsSpan<Float16>();
                // fp16 results are widened to float one element at a time.
                for (int i = 0; i < vetor.Length; i++) vetor[i] = (float)meias[i];
                break;
            default:
                throw new ErroDoModeloException("saída " + _saida + " em " + info.ElementDataType);
        }
        return vetor;
    }

    internal static OrtValue Tensor(TensorElementType tipo, ReadOnlySpan<float> dados, long[] forma)
    {
        switch (tipo)
        {
            case TensorElementType.Float:
                // ToArray copies the span, since CreateTensorValueFromMemory needs an array it can
                // pin.
                return OrtValue.CreateTensorValueFromMemory(dados.ToArray(), forma);
            case TensorElementType.Float16:
                var meias = new Float16[dados.Length];
                for (int i = 0; i < meias.Length; i++) meias[i] = (Float16)dados[i];
                return OrtValue.CreateTensorValueFromMemory(meias, forma);
            default:
                throw new ErroDoModeloException("entrada de pixels em " + tipo);
        }
    }

    private static OrtValue Inteiros(TensorElementType tipo, ReadOnlySpan<long> dados, long[] forma)
    {
        switch (tipo)
        {
            case TensorElementType.Int64:
                return OrtValue.CreateTensorValueFromMemory(dados.ToArray(), forma);
            case TensorElementType.Int32:
                var curtos = new int[dados.Length];
                // The checked cast throws OverflowException for an id outside the int range
                // instead of wrapping, when the model takes Int32 ids.
                for (int i = 0; i < curtos.Length; i++) curtos[i] = checked((int)dados[i]);
                return OrtValue.CreateTensorValueFromMemory(curtos, forma);
            default:
                throw new ErroDoModeloException("entrada de ids em " + tipo);
        }
    }

    public void Dispose()
    {
        // The exchange lets only the first call free the session and decrement the factory's
        // count, even with concurrent calls.
        if (Interlocked.Exchange(ref _descartada, 1) != 0) return;
        _sessao.Dispose();
        _aoDescartar();
    }
}
