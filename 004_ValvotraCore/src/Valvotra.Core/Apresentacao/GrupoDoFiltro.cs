namespace Valvotra.Core.Apresentacao;

/// <summary>
/// O que o filtro vê de um aparelho: as linhas de arquivos e as de fotos, em dois blocos.
/// </summary>
internal sealed record GrupoDoFiltro(string Aparelho, string Nome, IReadOnlyList<LinhaFiltravel> Arquivos, IReadOnlyList<LinhaFiltravel> Fotos);
