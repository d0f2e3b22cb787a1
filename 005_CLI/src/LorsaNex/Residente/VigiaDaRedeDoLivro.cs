using System.Net.NetworkInformation;

namespace LorsaNex.Residente;

/// <summary>
/// A rede que volta pede uma passada do Livro logo, em vez de esperar
/// pelo próximo andar do relógio.
/// <para>
/// O gatilho da rede chegando de volta — o <see cref="NetworkChange"/>.
/// Se o aviso não puder ser assinado, fica o relógio de 60 s.
/// </para></summary>
internal sealed class VigiaDaRedeDoLivro : IDisposable
{
    /// <summary>
    /// O teto do pedido de passada aberto pela rede de volta.
    /// </summary>
    internal static readonly TimeSpan PrazoDoPedido = TimeSpan.FromSeconds(20);

    private readonly Func<bool> _haRede;
    private readonly Func<IReadOnlyList<string>, CancellationToken, Task<bool>> _pedir;
    private readonly Action<string>? _registrar;
    private readonly CancellationToken _vida;
    private readonly Lock _trava = new();
    private bool _tinhaRede;
    private bool _assinado;
    internal VigiaDaRedeDoLivro(
        Func<bool> haRede,
        Func<IReadOnlyList<string>, CancellationToken, Task<bool>> pedir,
        Action<string>? registrar,
        CancellationToken vida)
    {
        _haRede = haRede;
        _pedir = pedir;
        _registrar = registrar;
        _vida = vida;
        // The baseline is taken at construction, so starting with the network already up never
        // triggers a pass.
        _tinhaRede = Sondar();
    }

    internal static VigiaDaRedeDoLivro Iniciar(
        Func<IReadOnlyList<string>, CancellationToken, Task<bool>> pedir,
        Action<string>? registrar,
        CancellationToken vida)
    {
        var vigia = new VigiaDaRedeDoLivro(
            NetworkInterface.GetIsNetworkAvailable, pedir, registrar, vida);
        try
        {
            NetworkChange.NetworkAvailabilityChanged += vigia.AoMudarDisponibilidade;
            NetworkChange.NetworkAddressChanged += vigia.AoMudarEndereco;
            vigia._assinado = true;
        }
        catch (Exception erro) when (erro is PlatformNotSupportedException
            or NetworkInformationException or InvalidOperationException)
        {
            registrar?.Invoke(
                "livro: aviso de rede indisponivel (" + erro.GetType().Name
                + "); fica o relogio de 60 s.");
        }

        return vigia;
    }

    /// <summary>
    /// Confere se a rede voltou desde a última sondagem e, se voltou, pede
    /// a passada. Chama-se nos avisos de rede; devolve <c>null</c> quando
    /// não há o que pedir.
    /// </summary>
    internal Task<bool>? Conferir()
    {
        if (_vida.IsCancellationRequested)
            return null;
        var agora = Sondar();
        // Reading and updating the flag under the lock means concurrent notices for one return
        // yield a single request.
        lock (_trava)
        {
            // Only a false-to-true edge counts: address changes while already online do nothing,
            // and going offline just records the state so the next return fires.
            var volta = agora && !_tinhaRede;
            _tinhaRede = agora;
            if (!volta)
                return null;
        }

        return PedirAsync();
    }

    private async Task<bool> PedirAsync()
    {
        try
        {
            using var prazo = CancellationTokenSource.CreateLinkedTokenSource(_vida);
            prazo.CancelAfter(PrazoDoPedido);
            return await _pedir(["rede_voltou"], prazo.Token).ConfigureAwait(false);
        }
        catch (Exception falha) when (!(falha is OperationCanceledException) || !_vida.IsCancellationRequested)
        {
            // Also reached when the 20 s deadline expires while _vida is still live; only shutdown
            // cancellation ends silently below.
            _registrar?.Invoke("livro: passada da rede de volta falhou (" + falha.GetType().Name + ").");
            return false;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    public void Dispose()
    {
        // Repeat calls, or a watcher that never subscribed, do nothing.
        if (!_assinado)
            return;
        _assinado = false;
        NetworkChange.NetworkAvailabilityChanged -= AoMudarDisponibilidade;
        NetworkChange.NetworkAddressChanged -= AoMudarEndereco;
    }

    /// <summary>
    /// The task is discarded here; PedirAsync catches every exception itself.
    /// </summary>
    private void AoMudarDisponibilidade(object? _, NetworkAvailabilityEventArgs __) => Conferir();
    private void AoMudarEndereco(object? _, EventArgs __) => Conferir();
    private bool Sondar()
    {
        // A throwing probe counts as no network, so a later successful probe is treated as a
        // return.
        try { return _haRede(); }
        catch (Exception) { return false; }
    }
}
