namespace Valvotra.Core.Visual;

/// <summary>
/// Por que o Visual não está em uso — uma só fonte de verdade para o motivo que a
/// busca protegida pode exibir.
/// </summary>
public enum MotivoVisualIndisponivel
{
    /// <summary>
    /// Nenhum is the zero value: no reason given, so Visual is in use.
    /// </summary>
    Nenhum,
    DesativadaPeloUsuario,
    ModelosIncompletos,
    EspacoIncompativel,
    ModuloAusente,
}
