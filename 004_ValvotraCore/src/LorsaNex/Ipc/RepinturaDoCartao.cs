namespace LorsaNex.Ipc;

/// <summary>
/// A decisão entre repintar o cartão aberto e reconstruir a tela.
///
/// A barra de progresso do download tem de acompanhar o transporte sem remontar a lista.
/// </summary>
/// <remarks>
/// O conteúdo do cartão aberto muda sem que a linha mude — a barra de progresso do download —, e reconstruir a tela
/// tiraria o cartão de baixo do mouse. Repintar não encosta nos controles do cartão.
///
/// `Estrutural` é o caso em que a tela foi remontada e o cartão precisa acompanhar o remonte.
/// </remarks>
internal readonly record struct DecisaoDeRepintura(bool Pintar, int Indice)
{
    internal TipoDeRepintura Tipo { get; init; } = Pintar ? TipoDeRepintura.Parcial : TipoDeRepintura.Nada;

    internal static DecisaoDeRepintura Nada => new(false, -1);

    internal static DecisaoDeRepintura AoRemontar()
    {
        return new DecisaoDeRepintura(true, -1) { Tipo = TipoDeRepintura.Estrutural };
    }
}
