namespace Valvotra.Core.Apresentacao;

/// <summary>
/// Um item do filtro de pastas: a pasta de um aparelho e a raiz de onde vem.
/// </summary>
internal sealed record ItemDoFiltroDePastas(
    string Aparelho,
    string RaizNome,
    string Caminho,
    string RaizId = null,
    string RaizIdDoCatalogo = null,
    bool OrigemPropria = false);

/// <summary>
/// Uma pasta pela qual o usuário pode restringir a lista.
/// </summary>
/// <param name="PastaMae">
/// A pasta-mãe que as agrupa no filtro, ou nula quando não há.
/// </param>
internal sealed record PastaDoFiltro(
    string Chave,
    string Aparelho,
    string Nome,
    string OndeFica,
    bool Propria,
    bool Ambigua,
    string PastaMae = null);

/// <summary>
/// Uma pasta do filtro, com quantos itens traz e se está escolhida.
/// </summary>
internal sealed record OpcaoDePasta(
    PastaDoFiltro Pasta,
    int Contagem,
    bool Escolhida);
