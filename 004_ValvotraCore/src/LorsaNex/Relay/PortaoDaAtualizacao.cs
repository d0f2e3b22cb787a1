using Valvotra.Core.Atualizacao;

namespace LorsaNex.Relay;

/// <summary>
/// Cancela uma conexão quando o portão da atualização fecha, ou já na criação se o remoto estiver
/// bloqueado.
/// </summary>
internal sealed class SaidaPeloPortao : IDisposable
{
    private readonly CancellationTokenSource _conexao;

    internal SaidaPeloPortao(CancellationTokenSource conexao)
    {
        _conexao = conexao;
        // Subscribing before checking the flag means a close in between still cancels.
        PortaoDaAtualizacao.Fechou += Cancelar;
        if (PortaoDaAtualizacao.RemotoBloqueado) Cancelar();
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
        // The handler stays subscribed until Dispose; any later cancel on a disposed source is
        // swallowed.
        PortaoDaAtualizacao.Fechou -= Cancelar;
    }
}
