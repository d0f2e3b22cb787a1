namespace Valvotra.Core.Apresentacao;

/// <summary>
/// O rótulo, o marcador e o tom com que um estado aparece na tela.
/// </summary>
public readonly record struct EstiloDeEstado(string Texto, string Marcador, TomDoEstado Tom);
