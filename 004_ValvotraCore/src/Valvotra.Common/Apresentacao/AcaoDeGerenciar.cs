namespace Valvotra.Core.Apresentacao;

public enum AcaoDeGerenciar
{
    Nenhuma,
    SiteStripe,
    AppStore,
    GooglePlay,
}
