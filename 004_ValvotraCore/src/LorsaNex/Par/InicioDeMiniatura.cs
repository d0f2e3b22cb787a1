namespace LorsaNex.Par;

/// <summary>O cabecalho oficial de uma miniatura remota, ja validado e sem extensoes silenciosas.</summary>
internal readonly record struct InicioDeMiniatura(long TamanhoJpeg, int Largura, int Altura, int LadoMax, byte Formato, byte Versao, string? AssinaturaAtual);
