using LorsaNex.Conta;

namespace LorsaNex.Relay;

/// <summary>
/// Cancela uma conexão quando o controle do uso remoto nega, ou já na criação se o plano atual não
/// permite conectar. Sem controle, não faz nada.
/// </summary>
internal sealed class SaidaPeloPlano : IDisposable
{
    private readonly ControleDoUsoRemoto? _controle;
    private readonly CancellationTokenSource _conexao;

    internal SaidaPeloPlano(ControleDoUsoRemoto? controle, CancellationTokenSource conexao)
    {
        _controle = controle;
        _conexao = conexao;
        // With no controller nothing is subscribed, and Dispose has nothing to undo.
        if (controle is null) return;
        // Subscribing before checking the current plan means a denial in between still cancels.
        controle.Negou += Cancelar;
        if (!controle.Atual.Conectar) Cancelar();
    }

    private void Cancelar()
    {
        try
        {
            _conexao.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    public void Dispose()
    {
        if (_controle is not null) _controle.Negou -= Cancelar;
    }
}
