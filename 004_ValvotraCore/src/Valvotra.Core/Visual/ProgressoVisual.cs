namespace Valvotra.Core.Visual;

/// <summary>
/// Contagem de uma varredura visual: o que foi visto, gravado, pulado (já em dia),
/// o que falhou, o que o decodificador não suporta e as linhas órfãs removidas.
/// </summary>
internal sealed record ProgressoVisual(
    int Vistos,
    int Indexados,
    int Pulados,
    int Falhas,
    int NaoSuportados,
    int Removidos,
    long DuracaoMs)
{
    public static readonly ProgressoVisual Zero = new(0, 0, 0, 0, 0, 0, 0);
}
