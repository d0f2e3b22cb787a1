namespace LorsaNex.Par;

/// <summary>Por que um quadro de controle não foi lido.</summary>
internal enum ErroDeQuadroDeControle
{
    Nenhum,
    CurtoDemais,
    LongoDemais,
    MagicInvalido,
    VersaoInvalida,
    TipoDesconhecido,
    TamanhoIncoerente,
}

/// <summary>Por que um quadro de arquivo não foi lido.</summary>
internal enum ErroDeQuadroDeArquivo
{
    Nenhum,
    CurtoDemais,
    LongoDemais,
    MagicInvalido,
    VersaoInvalida,
    TipoDesconhecido,
    ReservadoNaoZero,
}

/// <summary>Por que um quadro do catálogo não foi lido.</summary>
internal enum ErroDeQuadroDeCatalogo
{
    Nenhum,
    CurtoDemais,
    LongoDemais,
    MagicInvalido,
    VersaoInvalida,
    TipoDesconhecido,
    TamanhoIncoerente,
}

/// <summary>Por que um quadro de busca não foi lido.</summary>
internal enum ErroDeQuadroDeBusca
{
    Nenhum,
    CurtoDemais,
    LongoDemais,
    MarcaInvalida,
    VersaoInvalida,
    TipoDesconhecido,
    TamanhoIncoerente,
}
