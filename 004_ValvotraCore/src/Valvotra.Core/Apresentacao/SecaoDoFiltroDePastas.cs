namespace Valvotra.Core.Apresentacao;

/// <summary>
/// Uma seção do filtro de pastas: as opções de pasta de um aparelho, com o nome dele.
/// A seção é ambígua quando alguma das suas pastas é.
/// </summary>
internal sealed record SecaoDoFiltroDePastas(
    string Aparelho,
    string Nome,
    IReadOnlyList<OpcaoDePasta> Pastas)
{
    internal bool Ambigua => Pastas.Any(o => o.Pasta.Ambigua);
}
