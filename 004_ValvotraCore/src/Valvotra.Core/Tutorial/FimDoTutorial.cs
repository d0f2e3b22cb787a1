namespace Valvotra.Core.Tutorial;

/// <summary>
/// Como o tutorial terminou: terminar em <see cref="Concluido"/> ou
/// <see cref="Pulado"/> decide se ele já passou — encerrar no
/// meio não decide nada.
/// </summary>
internal enum FimDoTutorial
{
    Concluido,
    Pulado,
    Interrompido,
    /// <summary>
    /// The aliases share values, so Concluida equals Concluido in switches and patterns.
    /// </summary>
    Concluida = Concluido,
    PuladaPorPressa = Pulado,
}
