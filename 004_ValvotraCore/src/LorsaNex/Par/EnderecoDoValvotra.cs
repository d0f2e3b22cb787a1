namespace LorsaNex.Par;

/// <summary>
/// Onde este código fala, decidido à importação e não no uso.
/// </summary>
internal static class EnderecoDoValvotra
{
    /// <summary>Função que entrega a configuração ICE.</summary>
    internal static readonly Uri ConfiguracaoDeIce =
        new(new Uri(Environment.GetEnvironmentVariable("VALVOTRA_SERVIDOR") ?? "https://funcoes.example"), "/functions/v1/ice");
}
