namespace Valvotra.Autorizacao;

/// <summary>
/// Os números e os nomes da sincronização do Livro: a janela, os tamanhos de página e de lote, os
/// intervalos, os gatilhos e as camadas.
/// </summary>
public static class ConstantesDaSincronizacao
{
    /// <summary>
    /// 300_000_000 microseconds is 300 seconds, five minutes; the intervals below are in seconds
    /// instead.
    /// </summary>
    public const long JanelaUs = 300_000_000L;
    public const int Pagina = 500;
    public const int LoteIds = 1000;
    public const int LoteIn = 100;

    public const long IntervaloIdsS = 900;
    public const long IntervaloCompletaS = 21_600;
    public const long OfflineLongoS = 86_400;

    public const string GatilhoPartida = "partida";
    public const string GatilhoPrimeiroPlano = "primeiro_plano";
    public const string GatilhoRedeVoltou = "rede_voltou";
    public const string GatilhoRemetenteDesconhecido = "remetente_desconhecido";
    public const string GatilhoTelaAparelhos = "tela_aparelhos";
    public const string GatilhoAtualizar = "atualizar";

    /// <summary>
    /// Left out of GatilhosIds, like GatilhoSessaoNova, so neither belongs to the id tier.
    /// </summary>
    public const string GatilhoPresencaDesconhecida = "presenca_desconhecida";

    public const string GatilhoSessaoNova = "sessao_nova";

    public const string CamadaCompleta = "completa";
    public const string CamadaIncremental = "incremental";
    public const string CamadaIds = "ids";

    /// <summary>
    /// Retry wait in seconds: attempts of 1 or below wait 60, then 120, 300, 900, and every attempt
    /// from 5 onward waits 3600.
    /// </summary>
    public static long EsperaS(int tentativa) => tentativa switch
    {
        <= 1 => 60,
        2 => 120,
        3 => 300,
        4 => 900,
        _ => 3600,
    };

    /// <summary>Os gatilhos da faixa por id, comparados em ordinal exato.</summary>
    public static readonly System.Collections.Generic.IReadOnlySet<string> GatilhosIds =
        new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal)
        {
            GatilhoPartida, GatilhoPrimeiroPlano, GatilhoRedeVoltou,
            GatilhoRemetenteDesconhecido, GatilhoTelaAparelhos, GatilhoAtualizar,
        };
}
