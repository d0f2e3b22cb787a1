namespace LorsaNex.Par;

/// <summary>O código de erro de um quadro <c>Erro</c> de arquivo; vai no fio como ushort big-endian.</summary>
internal enum CodigoDeErroDeArquivo : ushort
{
    NaoEncontrado = 1,
    IndiceIndisponivel,
    SemAcesso,
    Ocupado,
    Interno,
    FormatoNaoSuportado,
    ArquivoAlterado,
    Desconhecido,
    ArquivoSumiu,
    DesligadasPelaConta,
    AlteradoDepois,
    IndiceAusente,
    SoNoDispositivo,
}
