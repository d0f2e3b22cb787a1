namespace LorsaNex.Impressao;

/// <summary>
/// Uma página pronta para o driver: pixels BGRA de 32 bits, linhas de cima para baixo,
/// já achatados sobre branco.
/// </summary>
internal sealed record PaginaEmPixels(int Largura, int Altura, byte[] Bgra);
