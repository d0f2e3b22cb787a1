namespace Valvotra.Core.Atualizacao;

/// <summary>
/// O portão da política de versões: abaixo do <see cref="ExigenciaDeVersao.BuildMinimo"/> de uma exigência do
/// manifesto aceito, o uso remoto fica bloqueado (relay, ICE, busca pelo par) até atualizar. Quem tem o manifesto
/// aplica o portão; quem usa o remoto só lê.
/// </summary>
internal static class PortaoDaAtualizacao
{
    private static readonly Lock Trava = new();
    /// <summary>
    /// Volatile so that RemotoBloqueado and MotivoDoBloqueio read the latest reason without taking
    /// Trava. Writes always go through Definir.
    /// </summary>
    private static volatile string? _motivo;

    /// <summary>O motivo do bloqueio (a mensagem da exigência); <c>null</c> com o remoto liberado.</summary>
    internal static string? MotivoDoBloqueio => _motivo;

    internal static bool RemotoBloqueado => _motivo is not null;

    /// <summary>O portão acabou de fechar: quem tem conexão remota aberta a encerra.</summary>
    internal static event Action? Fechou;

    /// <summary>
    /// A exigência que bloqueia o remoto para <paramref name="buildInstalado"/>, ou <c>null</c>. Uma exigência do
    /// <c>aplicativo</c> também bloqueia o remoto.
    /// </summary>
    internal static ExigenciaDeVersao? Exigencia(ManifestoDeVersoes? manifesto, int buildInstalado) =>
        manifesto?.Plataformas.Windows?.Exigencias
            .Where(e => e.Recurso is "remoto" or "aplicativo" && buildInstalado < e.BuildMinimo)
            .OrderByDescending(e => e.BuildMinimo)
            .FirstOrDefault();

    /// <summary>Aplica o portão pelo manifesto aceito; sem manifesto, o portão fica como estava.</summary>
    internal static void Aplicar(ManifestoDeVersoes? manifesto, int buildInstalado)
    {
        if (manifesto is null) return;
        // Exigencia keeps the matching requirement with the highest BuildMinimo, so its message
        // becomes the reason. With no match, the gate opens.
        var exigencia = Exigencia(manifesto, buildInstalado);
        Definir(exigencia is null ? null : exigencia.Mensagem);
    }

    /// <summary>Fecha (com motivo) ou abre (<c>null</c>) o portão; avisa <see cref="Fechou"/> na passagem para fechado.</summary>
    internal static void Definir(string? motivo)
    {
        bool fechou;
        lock (Trava)
        {
            fechou = _motivo is null && motivo is not null;
            _motivo = motivo;
        }
        // Raised outside the lock, and only on the open-to-closed edge. Changing the reason of a
        // gate that is already closed does not raise Fechou again.
        if (fechou) Fechou?.Invoke();
    }
}
