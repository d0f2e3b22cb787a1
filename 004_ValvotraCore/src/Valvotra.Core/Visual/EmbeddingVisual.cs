using System.Buffers.Binary;

namespace Valvotra.Core.Visual;

/// <summary>
/// Aritmética pura sobre um embedding de 768 floats, e NADA mais. Não usa torre, banco
/// nem arquivo.
/// </summary>
public static class EmbeddingVisual
{
    /// <summary>
    /// O rótulo do espaço do modelo CONGELADO.
    /// </summary>
    public const string EspacoDoModeloCongelado = "siglip2-base-patch16-224-space-v1";

    /// <summary>Dimensões de um vetor.</summary>
    public const int Dimensoes = 768;

    /// <summary>Bytes de um vetor: 768 floats little-endian = 3 072.</summary>
    public const int TamanhoEmBytes = EmbeddingVisual.Dimensoes * 4;

    /// <summary>Serializa little-endian, explícito — nunca o layout nativo da máquina.</summary>
    public static byte[] ParaBytes(ReadOnlySpan<float> v)
    {
        if (v.Length != Dimensoes) throw new ArgumentException($"esperado {Dimensoes} dimensões, veio {v.Length}", nameof(v));
        var b = new byte[TamanhoEmBytes];
        for (int i = 0; i < v.Length; i++)
            BinaryPrimitives.WriteSingleLittleEndian(b.AsSpan(i * 4, 4), v[i]);
        return b;
    }

    public static float[] DeBytes(ReadOnlySpan<byte> b)
    {
        if (b.Length != TamanhoEmBytes) throw new ArgumentException($"esperado {TamanhoEmBytes} B, veio {b.Length}", nameof(b));
        var v = new float[Dimensoes];
        for (int i = 0; i < v.Length; i++)
            v[i] = BinaryPrimitives.ReadSingleLittleEndian(b.Slice(i * 4, 4));
        return v;
    }

    public static double Norma(ReadOnlySpan<float> v)
    {
        double s = 0;
        foreach (var x in v)
            s += (double)x * (double)x;
        return Math.Sqrt(s);
    }

    /// <summary>
    /// O produto interno. Com vetores L2-normalizados, ele é o cosseno. Com outros vetores,
    /// é só o produto interno.
    /// </summary>
    public static double ProdutoInterno(ReadOnlySpan<float> a, ReadOnlySpan<float> b)
    {
        if (a.Length != b.Length) throw new ArgumentException($"dimensões diferentes: {a.Length} e {b.Length}", nameof(b));
        double s = 0;
        for (int i = 0; i < a.Length; i++)
            s += (double)a[i] * (double)b[i];
        return s;
    }

    public static double Cosseno(ReadOnlySpan<float> a, ReadOnlySpan<float> b)
    {
        double na = Norma(a), nb = Norma(b);
        return na == 0 || nb == 0 ? 0 : ProdutoInterno(a, b) / (na * nb);
    }

    public static float[] Normalizar(ReadOnlySpan<float> v)
    {
        double n = Norma(v);
        var o = new float[v.Length];
        if (n == 0) return o;
        for (int i = 0; i < v.Length; i++)
            o[i] = (float)(v[i] / n);
        return o;
    }

    public static bool TemNaNouInfinito(ReadOnlySpan<float> v)
    {
        foreach (var x in v)
            if (float.IsNaN(x) || float.IsInfinity(x)) return true;
        return false;
    }

    public static bool EhNulo(ReadOnlySpan<float> v) => Norma(v) < 1e-6;
}
