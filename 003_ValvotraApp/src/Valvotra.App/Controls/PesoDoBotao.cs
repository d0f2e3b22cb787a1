namespace Valvotra.App.Controls;

/// <summary>
/// As três ênfases visuais de um botão do aplicativo, em uma enumeração própria da
/// interface do desktop. A tradução para a enumeração do núcleo acontece no próprio
/// <see cref="ValvotraButton"/>, ao desenhar.
/// </summary>
internal enum PesoDoBotao { Primario, Superficie, Fantasma }
