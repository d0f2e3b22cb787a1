namespace LorsaNex.Ipc;

/// <summary>
/// A guarda contra o toque em dobro sobre o mesmo item da lista: a mesma chave dentro da
/// janela não passa de novo.
/// </summary>
internal sealed class GuardaDoAcionamento
{
    private readonly TimeSpan _janela;
    private readonly Func<DateTimeOffset> _agora;
    private readonly Lock _trava;
    /// <summary>
    /// Only the last key is kept: taps A, B, A inside the window all pass.
    /// </summary>
    private string? _ultimo;
    private DateTimeOffset _quando;

    public GuardaDoAcionamento(TimeSpan janela, Func<DateTimeOffset>? agora = null)
    {
        _janela = janela;
        _agora = agora ?? (() => DateTimeOffset.UtcNow);
        _trava = new Lock();
    }

    /// <summary>
    /// Permite o acionamento, salvo se a mesma chave foi acionada há menos que a janela.
    /// </summary>
    internal bool Permitir(string chave)
    {
        using var escopo = _trava.EnterScope();
        var agora = _agora();
        if (string.Equals(_ultimo, chave, StringComparison.Ordinal) && (agora - _quando) < _janela)
            return false;
        _ultimo = chave;
        // Blocked taps leave this unchanged. With a 500 ms window, taps at 0, 300 and 600 ms: only
        // 300 is refused.
        _quando = agora;
        return true;
    }
}
