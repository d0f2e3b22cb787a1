namespace LorsaNex.Conta;

/// <summary>
/// Entrega ao Agent a conta que responde às funções comerciais: nenhuma em produção,
/// ou a do ambiente de teste quando o arquivo dele está presente e vale.
///
/// Recriar a conta quando o ambiente de teste lido mudar é a troca de ambiente no ar:
/// o primeiro toque depois disso já usa as credenciais novas, sem reiniciar.
/// </summary>
internal sealed class SeletorComercial
{
    private readonly Func<DateTimeOffset, (AmbienteComercialDeTeste? Ambiente, string Estado)>
        _lerAmbiente;
    private readonly Func<AmbienteComercialDeTeste, ContaComercialDeTeste> _criar;
    private readonly Action<string>? _diario;
    private readonly object _guarda = new();

    private ContaComercialDeTeste? _atual;
    private string? _ultimoRelato;

    public SeletorComercial(
        Func<DateTimeOffset, (AmbienteComercialDeTeste? Ambiente, string Estado)> lerAmbiente,
        Func<AmbienteComercialDeTeste, ContaComercialDeTeste>? criar = null,
        Action<string>? diario = null)
    {
        _lerAmbiente = lerAmbiente;
        _diario = diario;
        // The default account gets no HttpClient of its own.
        _criar = criar ?? (a => new ContaComercialDeTeste(a));
    }

    /// <summary>
    /// O arquivo é relido a cada chamada de <see cref="Teste"/>, para enxergar uma troca
    /// de ambiente sem reiniciar.
    /// </summary>
    internal static SeletorComercial DoArquivo(Action<string>? diario = null) => new(
        agora =>
        {
            var ambiente = AmbienteComercialDeTeste.Ler(
                agora, out var estado, null);
            return (ambiente, estado);
        },
        diario: diario);

    internal ContaComercialDeTeste? Teste(DateTimeOffset agora)
    {
        // The file is read outside the lock, so a slow read does not hold _guarda.
        var (ambiente, estado) = _lerAmbiente(agora);
        lock (_guarda)
        {
            if (ambiente is null)
            {
                // The old account signs out before it is dropped, so its tokens do not linger.
                _atual?.Sair();
                _atual = null;
                // "ausente" é o caso comum: uma linha só.
                Relatar(estado == "ausente"
                    ? "comercial: produção"
                    : $"comercial: produção (arquivo de teste {estado})");
                return null;
            }
            // Only an Ambiente that compares different replaces the account. An unchanged one
            // keeps the existing session.
            if (_atual is null || _atual.Ambiente != ambiente)
            {
                _atual?.Sair();
                _atual = _criar(ambiente);
            }
            // Relatar drops repeats, so calling this on every touch logs once per change.
            Relatar($"comercial: AMBIENTE DE TESTE ativo — projeto "
                + $"{ambiente.ProjetoDeTeste}, até {ambiente.ExpiraEm:yyyy-MM-ddTHH:mm}Z");
            return _atual;
        }
    }

    private void Relatar(string texto)
    {
        // Only called under _guarda, so _ultimoRelato needs no lock of its own.
        if (texto == _ultimoRelato) return;
        _ultimoRelato = texto;
        _diario?.Invoke(texto);
    }
}
