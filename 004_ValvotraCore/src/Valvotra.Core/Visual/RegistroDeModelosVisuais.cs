namespace Valvotra.Core.Visual;

/// <summary>
/// Modelo publicado pelo embarcado: os pesos públicos congelados de SigLIP 2 base, no ID de compatibilidade gravado
/// nas bases antigas. O shadow aceita apenas o cache de embedding de 768 floats produzido por aquele encoder.
/// </summary>
public static class RegistroDeModelosVisuais
{
    public const string EspacoDeEmbedding = "siglip2-base-patch16-224-space-v1";

    public const string ConjuntoDeModelos = "siglip2-visual";

    public const int Dimensao = 768;
    public const int BytesPorEmbedding = Dimensao * sizeof(float);

    public static readonly IReadOnlyList<string> Artefatos = ["image_encoder", "text_encoder", "tokenizer"];

    public const string RevisaoUpstream = "75de2d55ec2d0b4efc50b3e9ad70dba96a7b2fa2";

    /// <summary>Arquivos e procedência do pacote fixado do modelo.</summary>
    public const string ArtefatoImagem = "image_encoder";                 // ~186 MB, img-fp16.onnx, ver ArtefatosAprovados
    public const string ArtefatoTexto = "text_encoder";                   // ~565 MB, txt-fp16-base.onnx
    public const string ArtefatoTokenizer = "tokenizer";                  // 4,24 MB, sentencepiece
    public const string ArquivoImagem = "img-fp16.onnx";
    public const string ArquivoTexto = "txt-fp16-base.onnx";
    public const string ArquivoTokenizer = "tokenizer.model";

    public const string ShaDaTorreRejeitada = "acebae8f60f4ffc3e8a1c713b42dfd8164100fcc0be18333e1b49fc6c081bf0f";

    public const int PrimeiroIdAlemDaPoda = 196497;

    /// <summary>
    /// Comprimento da entrada de texto da torre visual. O tokenizador é exportado de forma fixa.
    /// </summary>
    public const int ComprimentoDaEntradaDeTexto = 64;

    public static int ThreadsDaTorreDeImagem(int processadoresLogicos) =>
        Math.Min(2, Math.Max(1, processadoresLogicos / 2));

    /// <summary>
    /// A montagem escreve um artefato com esse tamanho e hash no bundle; o que vem de fora só entra no cache local do
    /// cliente quando bate exatamente — escolha da origem, não do caminho local.
    /// </summary>
    public static bool ArtefatoEhAprovado(string nomeDoArquivo, long bytes, string sha256) =>
        ArtefatosAprovados.TryGetValue(nomeDoArquivo, out var prova)
        && prova.Bytes == bytes
        && string.Equals(prova.Sha256, sha256, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Procedência fixada: nome do arquivo → (SHA-256, bytes). Uma única fonte do que é aprovado.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, (string Sha256, long Bytes)> ArtefatosAprovados =
        new Dictionary<string, (string Sha256, long Bytes)>(StringComparer.Ordinal)
        {
            ["img-fp16.onnx"] = ("536df9f42f4abb291fd699a4fe907f088e99f261e2ccdc25f29a1c6602651d6a", 185_926_059),
            ["txt-fp16-base.onnx"] = ("3acd573d90f92ede9a84ae9be41ed19db204e3cffbca04a2818bc531a80ef079", 564_744_705),
            ["tokenizer.model"] = ("61a7b147390c64585d6c3543dd6fc636906c9af3865a5548f27f31aee1d4c8e2", 4_241_003),
        };
}
