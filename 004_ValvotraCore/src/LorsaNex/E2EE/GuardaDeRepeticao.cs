namespace LorsaNex.E2EE;

/// <summary>
/// Barra envelopes repetidos — mesmo remetente, sessão e pedido — dentro de uma janela de tempo.
/// </summary>
/// <remarks>
/// Na memória de propósito: repetição depois de reiniciar não é ataque que caiba aqui.
/// </remarks>
public sealed class GuardaDeRepeticao(TimeSpan? janela = null)
{
    private readonly Dictionary<string, DateTimeOffset> _vistos = [];
    private readonly TimeSpan _janela = janela ?? TimeSpan.FromMinutes(10);
    private readonly Lock _trava = new();

    /// <returns><c>true</c> = primeira vez, pode seguir; <c>false</c> = repetição, ignore em silêncio.</returns>
    public bool Registrar(string from, string sid, string requestId, DateTimeOffset? agora = null)
    {
        var momento = agora ?? DateTimeOffset.UtcNow;
        // The key joins the three fields with '|'. The same from, sid and request_id always map to
        // one entry.
        var chave = $"{from}|{sid}|{requestId}";

        using var _ = _trava.EnterScope();
        // Every call first drops entries whose age has reached the window. With the default 10
        // minutes, a triple first seen at t is accepted again from t + 10 min.
        foreach (var antiga in _vistos.Where(p => momento - p.Value >= _janela).Select(p => p.Key).ToList())
            _vistos.Remove(antiga);
        if (_vistos.ContainsKey(chave)) return false;

        _vistos[chave] = momento;
        return true;
    }

    public int Quantidade { get { using var _ = _trava.EnterScope(); return _vistos.Count; } }
}
