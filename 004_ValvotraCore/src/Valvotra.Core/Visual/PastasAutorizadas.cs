namespace Valvotra.Core.Visual;

/// <summary>
/// As pastas que o agent confia para a leitura de fotos.
/// </summary>
public delegate IReadOnlyList<PastaVisual> PastasAutorizadas();
