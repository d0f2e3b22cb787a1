namespace Valvotra.Core.Visual;

/// <summary>
/// O motivo de a visualidade não estar disponível, em palavras. É a representação que
/// cruza fronteira. <c>MotivoVisualIndisponivel</c> é a forma usada dentro do processo.
/// </summary>
public static class MotivoVisualNoFio
{
    public static string ParaOFio(MotivoVisualIndisponivel m) => m switch
    {
        MotivoVisualIndisponivel.DesativadaPeloUsuario => "desativada-pelo-usuario",
        MotivoVisualIndisponivel.ModelosIncompletos => "modelos-incompletos",
        MotivoVisualIndisponivel.EspacoIncompativel => "espaco-incompativel",
        MotivoVisualIndisponivel.ModuloAusente => "modulo-ausente",
        _ => "nenhum",
    };
}
