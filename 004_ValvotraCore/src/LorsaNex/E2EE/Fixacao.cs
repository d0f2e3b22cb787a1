namespace LorsaNex.E2EE;

/// <summary>
/// Os aparelhos que o operador autorizou e mantém fixados.
/// </summary>
public sealed class Fixacao
{
    private readonly Dictionary<string, MaterialPublico> _conhecidos = [];

    /// <summary>
    /// Os ids fixados, em ordem.
    /// </summary>
    public IReadOnlyCollection<string> IdsFixados =>
        [.. _conhecidos.Keys.Order()];

    public MaterialPublico? Fixado(string id)
        => _conhecidos.TryGetValue(id, out var m) ? m : null;

    /// <summary>
    /// O que o material que chegou seria, antes de ele mesmo decidir.
    /// O caller decide; a fixação relata.
    /// </summary>
    public Veredito Julgar(MaterialPublico oferecido)
    {
        // Malformed keys throw before any lookup, so they get no verdict.
        if (!oferecido.PareceValida)
            throw new ErroDoCofre("Chave fora do formato x963 de 65 bytes.");

        if (!_conhecidos.TryGetValue(oferecido.Id, out var fixado)) return new Veredito.Desconhecido();
        // A same key under another epoch still falls to the epoch checks below.
        if (fixado.MesmaChaveQue(oferecido) && fixado.Epoca == oferecido.Epoca) return new Veredito.JaConhecido();
        if (oferecido.Epoca < fixado.Epoca) return new Veredito.EpocaRebaixada(fixado.Epoca, oferecido.Epoca);
        if (oferecido.Epoca > fixado.Epoca) return new Veredito.Reinstalado(fixado.Epoca, oferecido.Epoca);
        // Reached only when the epoch matches but the key differs.
        return new Veredito.ChaveTrocada(fixado.Epoca);
    }

    /// <summary>
    /// Confia de entrada no material que chegou.
    ///
    /// Pelo cofre, o caminho é <c>Cofre.AutorizarAutomaticamente</c>, que passa por
    /// aqui e ainda limpa o cache do aparelho.
    /// </summary>
    public void FixarAutomaticamente(MaterialPublico material)
    {
        if (!material.PareceValida) throw new ErroDoCofre("Chave fora do formato x963 de 65 bytes.");
        // Replaces any existing pin for this id, without comparing epochs.
        _conhecidos[material.Id] = material;
    }

    /// <summary>Para de confiar no aparelho: a conta que o ligava volta a não valer para ele.</summary>
    public void Esquecer(string id) => _conhecidos.Remove(id);

    public IReadOnlyDictionary<string, MaterialPublico> Tudo => _conhecidos;

    public void Restaurar(IEnumerable<MaterialPublico> materiais)
    {
        // Adds over what is already pinned without clearing it; a repeated id keeps the last one.
        foreach (var m in materiais) _conhecidos[m.Id] = m;
    }
}
