namespace LorsaNex.Par;

/// <summary>Quem atende, deste lado, as ofertas e os pedidos de impressão que chegam por uma <see cref="ImpressaoNoPar"/>.</summary>
internal interface IAtendenteDeImpressao
{
    void AoChegarOferta(ImpressaoNoPar sessao, OfertaDeImpressaoLida oferta);
    void AoChegarControle(ImpressaoNoPar sessao, Guid transferId, ControleDeImpressao controle);
}
