namespace LorsaNex.Ipc;

/// <summary>
/// Liga cada linha do resultado ao arquivo que ela representa, e a chave de cada arquivo ao índice da sua linha.
/// </summary>
internal sealed class MapaDasLinhas
{
    /// <summary>
    /// Rows are matched by reference, so equal but distinct row objects keep their own keys.
    /// </summary>
    internal Dictionary<object, ChaveDoItem> PorObjeto { get; } = new(ReferenceEqualityComparer.Instance);

    internal Dictionary<string, int> PorChave { get; } = new(StringComparer.Ordinal);

    internal void Limpar()
    {
        PorObjeto.Clear();
        PorChave.Clear();
    }

    internal void Anotar(object linha, ChaveDoItem chave, int indice)
    {
        PorObjeto[linha] = chave;
        // Noting the same key text again overwrites its index.
        PorChave[chave.Texto] = indice;
    }

    internal ChaveDoItem? Chave(object? linha)
    {
        return linha is not null && PorObjeto.TryGetValue(linha, out var chave) ? chave : null;
    }

    internal int Linha(string chave)
    {
        // Returns -1 when no row was noted for that key.
        return PorChave.TryGetValue(chave, out var indice) ? indice : -1;
    }
}
