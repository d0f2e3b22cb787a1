namespace LorsaNex.Catalogo;

/// <summary>
/// Uma alteração dentro de uma versão do catálogo.
/// <para><c>Sequencia</c> é a ordem da alteração dentro da versão.</para>
/// <para><c>Caminho</c>, <c>Origem</c>, <c>LocalizacaoId</c> e <c>LocalizacaoNome</c> viajam com a alteração, para quem a lê reconstruir o resultado da busca.</para>
/// <para><c>RowKey</c> é a chave da linha no índice.</para>
/// </summary>
internal readonly record struct AlteracaoDoLote(
    int Sequencia,
    OperacaoDoCatalogo Operacao,
    string RowKey,
    string Titulo,
    string Caminho,
    string Assinatura,
    string Origem = "",
    string LocalizacaoId = "",
    string LocalizacaoNome = "",
    long Tamanho = 0,
    long ModificadoEm = 0,
    EstadoDoCorpo Corpo = EstadoDoCorpo.NaoMudou,
    string? Texto = null);

/// <summary>Uma versão do registro: número, instante de criação e as alterações, em ordem.</summary>
internal readonly record struct LoteDeAlteracoes(
    long Versao,
    DateTimeOffset CriadoEm,
    IReadOnlyList<AlteracaoDoLote> Alteracoes);
