namespace LorsaNex.Arquivo;

/// <summary>Por que um RowKey não virou um arquivo servível.</summary>
internal enum FalhaDeResolucao
{
    BancoIndisponivel,
    NaoEncontrado,
    ArquivoSumiu,
}
