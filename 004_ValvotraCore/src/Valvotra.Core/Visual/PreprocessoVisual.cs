namespace Valvotra.Core.Visual;

/// <summary>
/// Reamostragem bilinear antialiasada, em Q22 no molde do <c>Resample.c</c> do Pillow: a matriz inteira de pesos
/// calculada de uma vez, somada em <c>double</c> e arredondada a <c>int32</c> — por isso
/// a base de cada pixel é <c>1 &lt;&lt; 21</c> (<c>0.5</c> em Q22).
/// <para/>
/// O horizontal sai <b>antes</b> do vertical, como no Pillow (o
/// <c>ImagingResampleVertical</c> só roda depois do horizontal inteiro).
/// </summary>
public static class PreprocessoVisual
{
    /// <summary>Lado comum dos vetores que chegam ao preditor — 224 do SigLIP 2.</summary>
    public const int Lado = 224;

    /// <summary>Bits da parte fracionária dos pesos (Q22).</summary>
    private const int Precisao = 22;

    private static double Bilinear(double x)
    {
        var a = Math.Abs(x);
        if (!(a < 1.0))
            return 0.0;
        return 1.0 - a;
    }

    /// <summary>
    /// Coeficientes da reamostragem — o laço do <c>precompute_coeffs</c> do Pillow, em Q22 e para os dois lados,
    /// com a matriz <b>inteira</b>, normalizada e recortada a zeros como no <c>Resample.c</c>.
    /// </summary>
    public static Coeficientes CalcularCoeficientes(int entrada, int saida)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(entrada, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(saida, 1);
        var escala = (double)entrada / saida;
        var suporte = Math.Max(escala, 1.0) * 1.0;
        var raio = (int)Math.Ceiling(suporte) * 2 + 1;
        var limites = new int[saida * 2];
        var pesos = new int[saida * raio];
        var bruto = new double[raio];
        for (var saidaI = 0; saidaI < saida; saidaI++)
        {
            var centro = (saidaI + 0.5) * escala;
            var inv = 1.0 / suporte;
            var inicio = Math.Max((int)(centro - suporte + 0.5), 0);
            var fim = Math.Min((int)(centro + suporte + 0.5), entrada);
            var quantidade = fim - inicio;
            var soma = 0.0;
            for (var i = 0; i < quantidade; i++)
            {
                var peso = Bilinear(((i + inicio) - centro + 0.5) * inv);
                bruto[i] = peso;
                soma += peso;
            }

            if (soma != 0.0)
            {
                for (var i = 0; i < quantidade; i++)
                    bruto[i] /= soma;
            }

            // Fora do recorte, peso zero.
            for (var i = quantidade; i < raio; i++) bruto[i] = 0.0;
            for (var i = 0; i < raio; i++)
            {
                var v = bruto[i];
                pesos[saidaI * raio + i] = (int)(v < 0.0 ? -0.5 + v * (1 << Precisao) : 0.5 + v * (1 << Precisao));
            }

            limites[saidaI * 2] = inicio;
            limites[saidaI * 2 + 1] = quantidade;
        }

        return new Coeficientes { Ksize = raio, Limites = limites, Pesos = pesos };
    }

    /// <summary>O <c>(int)ss</c> de Resample.c: por saturação, já no escopo da conversão para byte.</summary>
    private static byte Clip8(int v)
    {
        var s = v >> Precisao;
        return s <= 0 ? (byte)0 : s >= 255 ? (byte)255 : (byte)s;
    }

    /// <summary>
    /// RGB 24-bit reamostrado com antialias, os dois lados a 224 — o horizontal antes do vertical, como no Pillow.
    /// </summary>
    public static byte[] RedimensionarRgb(ReadOnlySpan<byte> rgb, int largura, int altura)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(largura, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(altura, 1);
        if (rgb.Length < largura * altura * 3)
            throw new ArgumentException(
                $"buffer de {rgb.Length} B é pequeno para {largura}×{altura}×3", nameof(rgb));

        var h = CalcularCoeficientes(largura, Lado);
        var intermediario = new byte[Lado * altura * 3];
        for (var y = 0; y < altura; y++)
        {
            var primOrigem = y * largura * 3;
            var primDestino = y * Lado * 3;
            for (var xc = 0; xc < Lado; xc++)
            {
                var inicio = h.Limites[xc * 2];
                var quantidade = h.Limites[xc * 2 + 1];
                var primPeso = xc * h.Ksize;
                var g0 = 1 << (Precisao - 1);
                var g1 = g0;
                var g2 = g0;
                for (var k = 0; k < quantidade; k++)
                {
                    var primPixel = primOrigem + ((inicio + k) * 3);
                    var peso = h.Pesos[primPeso + k];
                    g0 += rgb[primPixel] * peso;
                    g1 += rgb[primPixel + 1] * peso;
                    g2 += rgb[primPixel + 2] * peso;
                }

                intermediario[primDestino + xc * 3] = Clip8(g0);
                intermediario[primDestino + xc * 3 + 1] = Clip8(g1);
                intermediario[primDestino + xc * 3 + 2] = Clip8(g2);
            }
        }

        return VerticalRgb(intermediario, Lado, altura);
    }

    /// <summary>
    /// Buffer de 4 bytes por pixel, Q22 sobre os três canais. <c>deslocamentos</c> diz em que posição cada canal vem
    /// dentro do pixel.
    /// </summary>
    public static byte[] Redimensionar4bpp(ReadOnlySpan<byte> buffer, int largura, int altura,
        int bytesPorLinha, (int R, int G, int B) deslocamentos)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(largura, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(altura, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(bytesPorLinha, largura * 4);
        if (buffer.Length < ((altura - 1) * bytesPorLinha) + (largura * 4))
            throw new ArgumentException(
                $"buffer de {buffer.Length} B é pequeno para {largura}×{altura}×4", nameof(buffer));

        var h = CalcularCoeficientes(largura, Lado);
        var intermediario = new byte[Lado * altura * 3];
        for (var y = 0; y < altura; y++)
        {
            var primLinha = y * bytesPorLinha;
            var primDestino = y * Lado * 3;
            for (var xc = 0; xc < Lado; xc++)
            {
                var inicio = h.Limites[xc * 2];
                var quantidade = h.Limites[xc * 2 + 1];
                var primPeso = xc * h.Ksize;
                var g0 = 1 << (Precisao - 1);
                var g1 = g0;
                var g2 = g0;
                for (var k = 0; k < quantidade; k++)
                {
                    var primPixel = primLinha + ((inicio + k) * 4);
                    var peso = h.Pesos[primPeso + k];
                    g0 += buffer[primPixel + deslocamentos.R] * peso;
                    g1 += buffer[primPixel + deslocamentos.G] * peso;
                    g2 += buffer[primPixel + deslocamentos.B] * peso;
                }

                intermediario[primDestino + xc * 3] = Clip8(g0);
                intermediario[primDestino + xc * 3 + 1] = Clip8(g1);
                intermediario[primDestino + xc * 3 + 2] = Clip8(g2);
            }
        }

        return VerticalRgb(intermediario, Lado, altura);
    }

    /// <summary>A segunda passada do Pillow — do vertical sobre o intermediário horizontal.</summary>
    private static byte[] VerticalRgb(byte[] entrada, int largura, int altura)
    {
        var v = CalcularCoeficientes(altura, Lado);
        var saida = new byte[Lado * Lado * 3];
        for (var yc = 0; yc < Lado; yc++)
        {
            var inicio = v.Limites[yc * 2];
            var quantidade = v.Limites[yc * 2 + 1];
            var primPeso = yc * v.Ksize;
            for (var x = 0; x < largura; x++)
            {
                var g0 = 1 << (Precisao - 1);
                var g1 = g0;
                var g2 = g0;
                for (var k = 0; k < quantidade; k++)
                {
                    var primPixel = ((inicio + k) * largura + x) * 3;
                    var peso = v.Pesos[primPeso + k];
                    g0 += entrada[primPixel] * peso;
                    g1 += entrada[primPixel + 1] * peso;
                    g2 += entrada[primPixel + 2] * peso;
                }

                var primSaida = (yc * largura + x) * 3;
                saida[primSaida] = Clip8(g0);
                saida[primSaida + 1] = Clip8(g1);
                saida[primSaida + 2] = Clip8(g2);
            }
        }

        return saida;
    }

    /// <summary>
    /// Normalização byte a byte, NCHW: <c>x / 127.5 − 1.0</c>, em <c>float32</c>.
    /// </summary>
    public static float[] Tensor(ReadOnlySpan<byte> rgb224)
    {
        const int n = Lado * Lado;
        if (rgb224.Length != n * 3)
            throw new ArgumentException($"esperado 224×224×3 = {n * 3} B, veio {rgb224.Length}", nameof(rgb224));
        var t = new float[n * 3];
        for (var i = 0; i < n; i++)
        {
            t[i] = rgb224[i * 3] / 127.5f - 1.0f;
            t[n + i] = rgb224[i * 3 + 1] / 127.5f - 1.0f;
            t[2 * n + i] = rgb224[i * 3 + 2] / 127.5f - 1.0f;
        }

        return t;
    }

    /// <summary>
    /// Os coeficientes do <c>precompute_coeffs</c> do Pillow em Q22: intervalo de origem (<c>Limites</c>) e linha de pesos
    /// (<c>Pesos</c>) de cada saída, sobre <c>Ksize</c> posições.
    /// </summary>
    public sealed class Coeficientes
    {
        public int Ksize { get; init; }
        public int[] Limites { get; init; } = [];
        public int[] Pesos { get; init; } = [];
    }
}
