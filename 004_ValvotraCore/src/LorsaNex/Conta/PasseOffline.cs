using System.Text.Json.Serialization;

namespace LorsaNex.Conta;

/// <summary>Uma conta neste aparelho — o que valeu, e quanto já tinham usado.</summary>
/// <param name="Conta">A conta.</param>
/// <param name="Aparelho">O aparelho.</param>
/// <param name="ValidadoEmS">O relógio na hora da última validação.</param>
/// <param name="ConsumidoS">O tempo de uso que esta conta já consumiu.</param>
/// <param name="RelogioS">O <c>Unix time</c> na última leitura.</param>
/// <param name="MonotonicoS">O relógio monotônico na última leitura.</param>
/// <param name="Partida">A partida em que o consumo foi ancorado.</param>
internal sealed record PasseOffline(
    [property: JsonPropertyName("conta")] string Conta,
    [property: JsonPropertyName("aparelho")] string Aparelho,
    [property: JsonPropertyName("validado_em")] long ValidadoEmS,
    [property: JsonPropertyName("consumido")] long ConsumidoS,
    [property: JsonPropertyName("relogio")] long RelogioS,
    [property: JsonPropertyName("monotonico")] long MonotonicoS,
    [property: JsonPropertyName("partida")] string Partida);
