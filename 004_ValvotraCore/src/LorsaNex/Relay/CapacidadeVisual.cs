namespace LorsaNex.Relay;

/// <summary>
/// O cardápio visual de uma casa. Cada item carrega afirmações separadas — suportar e querer não são
/// a mesma coisa.
/// </summary>
internal readonly record struct CapacidadeVisual(
    bool Suportado, bool Habilitado, bool MiniaturasSuportadas = false,
    bool ProntidaoV2 = false, bool RecebeArquivos = false,
    bool Imprime = false,
    // Anulável de propósito: a ausência do valor significa "padrão".
    bool? BuscaPronta = null,
    bool Explorar = false,
    bool BuscaPeloPar = false)
{
    /// <summary>Liga de verdade: o par sabe e o gerente quer.</summary>
    internal bool Efetiva => Suportado && Habilitado;

    /// <summary>Efetiva e com miniaturas suportadas.</summary>
    internal bool AtendeMiniaturas => Efetiva && MiniaturasSuportadas;
}
