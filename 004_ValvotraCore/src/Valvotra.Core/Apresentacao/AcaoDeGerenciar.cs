namespace Valvotra.Core.Apresentacao;

public enum AcaoDeGerenciar
{
    Nenhuma,
    SiteStripe,
    AppStore,
    GooglePlay,
    GerenciarNoSite,
    FalarComSuporte,
    SomenteAcompanhar,
}
