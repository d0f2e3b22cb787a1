namespace Valvotra.Core.AssistenteDePastas;

/// <summary>
/// Como veio a escolha de uma pasta NOVA, tirada do que o diálogo
/// devolveu.
/// </summary>
internal enum EscolhaDeNovo
{
    /// <summary>Fechou ou não escolheu: nada muda.</summary>
    Cancelada,

    /// <summary>A mesma pasta foi escolhida: nada muda.</summary>
    MesmaPasta,

    /// <summary>Outra pasta foi escolhida.</summary>
    OutraPasta,
}
