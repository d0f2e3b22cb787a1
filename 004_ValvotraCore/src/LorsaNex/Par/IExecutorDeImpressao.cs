namespace LorsaNex.Par;

/// Uma impressora do computador, com o juízo já dado. `PorQueNaoServe` nulo é a única flor:
/// elegível para virar padrão.
internal sealed record ImpressoraDoComputador(
    string  Nome,
    bool    EhPadrao,
    /// `EhPadrao` veio nulo do leitor: NÃO reclassifica nada, e o nome do padrão vigente é o
    /// melhor de que se dispõe. Aceitar a leitura nula como «nenhuma é padrão» despromoveria a
    /// que as duas vias anteriores viram padrão.
    bool    EstadoDuvidoso,
    string? PorQueNaoServe);

/// Um trabalho de impressão: o caso de uso do IORelayService sem WCF, e com diretório em `pt`.
internal sealed record TrabalhoParaOSpooler(
    Guid     PrintId,
    string   Impressora,
    string   Caminho,
    ushort   Copias,
    /// `IodsData.f_do_pdf` byte a byte: 1 |PRINT_JPG|, 2 |PRINT_PDF|, 4 |PRINT_RAW|.
    byte     Formato);

/// O que o SO permite FAZER com uma impressora.
internal interface IExecutorDeImpressao
{
    /// Só as que o SO aceita.
    IReadOnlyList<ImpressoraOferecida> Impressoras();

    /// TODAS as impressoras locais, com o juízo de CADA uma. Alimenta quem precisa de ver, e
    /// não só de escolher.
    IReadOnlyList<ImpressoraDoComputador> TodasComMotivo();

#if NETFRAMEWORK
    // net48 (Mono): sem corpo em membro de interface; nenhum executor é compilado para net48.
    IReadOnlyList<string> ElegiveisParaPadrao();
#else
    IReadOnlyList<string> ElegiveisParaPadrao()
    {
        var lista = new List<string>();
        lista.AddRange(TodasComMotivo().Where(p => p.PorQueNaoServe is null).Select(p => p.Nome));
        return lista;
    }
#endif

    /// Entrega ao SO.
    ResultadoDaSubmissao Submeter(TrabalhoParaOSpooler trabalho);
}
