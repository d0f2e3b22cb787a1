/*
 * Holds one search hit from another device's catalogue; title hits keep the defaults, content hits
 * carry a snippet and "conteudo".
 */
using LorsaNex.Conta;

namespace LorsaNex.Catalogo;

internal sealed record AcertoDoCatalogo(
    string ValvotraId,
    string RowKey,
    string Titulo,
    string CaminhoRelativo,
    string Origem,
    string LocalizacaoId,
    string LocalizacaoNome,
    long Tamanho,
    long ModificadoEm,
    string? Assinatura,
    string Trecho = "",
    string AchadoEm = "titulo")
{
    internal bool Remoto => true;

    /// <summary>
    /// With no cache, NomeParaExibir receives a null name alongside the id.
    /// </summary>
    internal string AparelhoExibido(CacheDeAparelhos? cache)
        => CacheDeAparelhos.NomeParaExibir(cache?.NomeDe(ValvotraId), ValvotraId);
}
