namespace Valvotra.Core.Visual;

/// <summary>
/// Nomes das etapas gravados no diário e em <see cref="Torre.ErroDaTorreException.Etapa"/>.
/// </summary>
internal static class LogsJsonOpcaoB
{
    public const string EtVisualTorreAoCarregar = "visual.torre.ao-carregar";
    public const string EtVisualTorreAoRodar = "visual.torre.ao-rodar";
}
