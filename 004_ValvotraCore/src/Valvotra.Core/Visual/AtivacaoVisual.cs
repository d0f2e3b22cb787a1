namespace Valvotra.Core.Visual;

/// <summary>
/// Textos do fluxo de ativação da busca visual: o que cada estado do serviço
/// quer dizer em português claro para a pessoa e qual ação resolve.
///
/// Nada aqui acessa o disco ou o serviço: as funções só recebem o estado como
/// texto e devolvem o texto que a tela mostra.
/// </summary>
public static class AtivacaoVisual
{
    /// <summary>Texto do botão que ativa o recurso.</summary>
    public const string BotaoAtivar = "Ativar e baixar";

    /// <summary>Texto do botão que deixa a decisão para depois.</summary>
    public const string BotaoAgoraNao = "Agora não";

    /// <summary>
    /// Texto do botão quando o download parou com o recurso ainda ligado:
    /// "Continuar" sozinho não dizia o que isso faria.
    /// </summary>
    public const string BotaoContinuar = "Continuar download";

    /// <summary>
    /// Frase curta do estado do serviço, já com o percentual do download atual
    /// quando houver. Desconhecido vira "Indisponível".
    /// </summary>
    public static string Situacao(
        string estado,
        bool ativado,
        bool modelosProntos,
        bool indexando,
        long indexadas,
        int? percentualDoDownload = null)
        => estado switch
        {
            "nao-ativado" => ativado && !modelosProntos ? "Pausado · faltam os modelos" : "Desativada",
            "verificando" => "Verificando disponibilidade…",
            "baixando" => percentualDoDownload is { } pct ? $"Baixando os modelos · {pct}%" : "Baixando os modelos…",
            "cancelado" => "Pausado · download cancelado",
            "verificando-integridade" => "Conferindo os modelos…",
            "indexando" => "Preparando as fotos…",
            "pronto" when indexando => "Preparando as fotos…",
            "pronto" => indexadas > 0 ? "Pronta para usar" : "Pronta para usar · nenhuma foto indexada ainda",
            "parcialmente-indexado" => "Preparação incompleta",
            "erro-recuperavel" => "Erro · dá para tentar de novo",
            "atualizacao-disponivel" => "Há uma atualização dos modelos",
            _ => "Indisponível"
        };

    /// <summary>
    /// O texto do botão da página quando ele vira "tentar de novo": só a falha
    /// ganha esse verbo, o resto segue como antes com "Continuar download"
    /// quando o recurso continua ligado.
    /// </summary>
    public static string RotuloDoBotao(string estado, bool ativado, bool modelosProntos)
        => estado == "erro-recuperavel"
            ? "Tentar de novo"
            : ativado && !modelosProntos ? BotaoContinuar : "Ativar busca visual";
}
