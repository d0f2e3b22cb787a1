namespace LorsaNex.Par;

/// <summary>
/// Como o caminho de uma conexão já aberta foi estabelecido, a partir dos
/// tipos de candidato ICE do par em uso nas duas pontas: "host", "srflx" e
/// "prflx" são caminhos DIRETOS entre os dois aparelhos, "relay" passa pelo TURN.
///
/// Indiferença pela ordem do par: as duas pontas chamam com os tipos em
/// qualquer ordem.
/// </summary>
internal static class ClassificacaoDoCaminho
{
    // Os tipos de candidato ICE, em minúsculas.
    internal const string Relay = "relay";
    internal const string Host = "host";
    internal const string Srflx = "srflx";
    internal const string Prflx = "prflx";

    internal static CaminhoDoPar De(string? tipoLocal, string? tipoRemoto)
    {
        var local = Normalizar(tipoLocal);
        var remoto = Normalizar(tipoRemoto);
        if (local.Length == 0 || remoto.Length == 0) return CaminhoDoPar.Negociando;
        // Um relay basta para o tráfego inteiro passar por um servidor TURN.
        if (local == Relay || remoto == Relay) return CaminhoDoPar.Relay;
        // Qualquer tipo desconhecido fica como ainda negociando.
        if (!EhDireto(local) || !EhDireto(remoto)) return CaminhoDoPar.Negociando;
        return CaminhoDoPar.Direto;
    }

    private static bool EhDireto(string tipo) => tipo == Host || tipo == Srflx || tipo == Prflx;

    private static string Normalizar(string? tipo) => tipo?.Trim().ToLowerInvariant() ?? "";

    /// <summary>Rótulo fixo, sem tradução.</summary>
    internal static string Rotulo(CaminhoDoPar caminho) => caminho switch
    {
        CaminhoDoPar.Direto => "direto",
        CaminhoDoPar.Relay => Relay,
        _ => "negociando",
    };

    /// <summary>O sinal curto do caminho.</summary>
    internal static string Sinal(CaminhoDoPar caminho) => caminho switch
    {
        CaminhoDoPar.Direto => "P2P",
        CaminhoDoPar.Relay => Relay,
        _ => "…",
    };

    /// <summary>
    /// O texto que explica o caminho ao usuário.
    /// </summary>
    internal static string Explicacao(CaminhoDoPar caminho) => caminho switch
    {
        CaminhoDoPar.Direto => "P2P direto: os dois aparelhos estão falando um com o outro.",
        CaminhoDoPar.Relay => "Via relay: o tráfego está passando por um servidor TURN.",
        _ => "Ainda negociando o caminho da conexão.",
    };

    /// <summary>
    /// O estado de um rótulo; o que não for reconhecido vira NEGOCIANDO.
    /// </summary>
    internal static CaminhoDoPar DoRotulo(string? rotulo) => Normalizar(rotulo) switch
    {
        "direto" => CaminhoDoPar.Direto,
        Relay => CaminhoDoPar.Relay,
        _ => CaminhoDoPar.Negociando,
    };
}
