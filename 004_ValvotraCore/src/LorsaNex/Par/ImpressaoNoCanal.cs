namespace LorsaNex.Par;

/// <summary>O que um canal de aplicação diz sobre a borda de impressão do aparelho.</summary>
internal sealed record EscolhaDeImpressao(
    bool Ligada,
    IReadOnlyList<string> Impressoras,
    ProcedenciaDaEscolha Procedencia = ProcedenciaDaEscolha.Salva,
    IReadOnlyList<string>? Conhecidas = null)
{
    /// <summary>Escolha que disponibiliza nada. É o que sai na falta de configuração.</summary>
    internal static EscolhaDeImpressao Desligada { get; } =
        new(false, Array.Empty<string>());

    /// <summary>A impressora está na escolha, às claras e ligada. É a porta do print_submit.</summary>
    internal bool Disponibiliza(string impressora) =>
        Ligada && Impressoras.Contains(impressora, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// False when the choice is off even if printers are still listed, and false when it is on with
    /// an empty list, so Desligada never reports any printer.
    /// </summary>
    internal bool TemAlguma => Ligada && Impressoras.Count > 0;

    /// <summary>
    /// A preferência do aparelho estava no disco e o agente não conseguiu lê-la.
    /// </summary>
    internal bool ConfiguracaoIlegivel => Procedencia is ProcedenciaDaEscolha.NaoFoiPossivelLer;
}
