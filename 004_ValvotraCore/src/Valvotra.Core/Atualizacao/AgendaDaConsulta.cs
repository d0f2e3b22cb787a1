namespace Valvotra.Core.Atualizacao;

/// <summary>
/// Quando o residente consulta o manifesto de versões: uma consulta bem-sucedida por dia (no dia local), espalhada
/// pelo dia com um sorteio para os computadores não baterem no servidor na mesma hora; depois de uma falha, outra
/// tentativa depois do recuo. Só regras: quem guarda a última consulta e sorteia é quem chama.
/// </summary>
internal static class AgendaDaConsulta
{
    /// <summary>Depois de uma consulta (ou de um download) que falhou, a próxima tentativa não vem antes disto.</summary>
    internal static readonly TimeSpan RecuoDepoisDeFalha = TimeSpan.FromMinutes(30);

    // A partida não consulta no mesmo instante em que o Windows abre: o residente espera um pouco, sorteado.
    private static readonly TimeSpan AtrasoMinimoDaPartida = TimeSpan.FromMinutes(2);
    /// <summary>
    /// The startup delay runs from 2 to just under 10 minutes. A sorteio of 0.5 gives 6 minutes,
    /// and the 0.999 cap gives about 9.99.
    /// </summary>
    private static readonly TimeSpan EspalhamentoDaPartida = TimeSpan.FromMinutes(8);

    /// <summary>O atraso sorteado depois da partida (<paramref name="sorteio"/> em [0, 1)).</summary>
    internal static TimeSpan NaPartida(double sorteio) => AtrasoMinimoDaPartida + EspalhamentoDaPartida * Limitar(sorteio);

    /// <summary>
    /// A primeira consulta automática depois da partida: logo depois dela (com o atraso sorteado) se ainda não houve
    /// consulta bem-sucedida hoje; senão, no dia seguinte.
    /// </summary>
    internal static DateTimeOffset NaPartida(DateTimeOffset agora, DateTimeOffset? ultima, double sorteio) =>
        JaConsultouHoje(agora, ultima) ? NoDiaSeguinte(agora, sorteio) : agora + NaPartida(sorteio);

    /// <summary>A próxima consulta depois de uma tentativa: o recuo se ela falhou, o dia seguinte se deu certo.</summary>
    internal static DateTimeOffset Proxima(DateTimeOffset agora, bool falhou, double sorteio) =>
        falhou ? agora + RecuoDepoisDeFalha : NoDiaSeguinte(agora, sorteio);

    /// <summary>Um momento sorteado dentro do dia local seguinte ao de <paramref name="agora"/>.</summary>
    internal static DateTimeOffset NoDiaSeguinte(DateTimeOffset agora, double sorteio)
    {
        // Day boundaries use the machine's local time zone, not UTC.
        var local = agora.ToLocalTime();
        // The offset is taken for tomorrow's midnight itself, so a daylight-saving change
        // overnight still lands on local midnight.
        var amanha = new DateTimeOffset(local.Date.AddDays(1), TimeZoneInfo.Local.GetUtcOffset(local.Date.AddDays(1)));
        // A sorteio of 0.25 lands at 06:00 local. The 0.999 cap keeps the result before the next
        // midnight, at about 23:58.
        return amanha + TimeSpan.FromDays(1) * Limitar(sorteio);
    }

    /// <summary>Já houve consulta bem-sucedida no dia local de <paramref name="agora"/>.</summary>
    internal static bool JaConsultouHoje(DateTimeOffset agora, DateTimeOffset? ultima) =>
        ultima is { } u && u.ToLocalTime().Date == agora.ToLocalTime().Date;

    /// <summary>Abrir a janela consulta quando hoje ainda não houve consulta bem-sucedida ou a última tentativa falhou.</summary>
    internal static bool DeveConsultarAoAbrir(DateTimeOffset agora, DateTimeOffset? ultima, bool ultimaFalhou) =>
        ultimaFalhou || !JaConsultouHoje(agora, ultima);

    /// <summary>
    /// Out-of-range draws are clamped rather than rejected, and the 0.999 ceiling keeps each result
    /// inside its window.
    /// </summary>
    private static double Limitar(double sorteio) => Math.Clamp(sorteio, 0, 0.999);
}
