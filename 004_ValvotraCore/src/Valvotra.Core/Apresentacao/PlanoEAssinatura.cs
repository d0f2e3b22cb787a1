using System.Globalization;

namespace Valvotra.Core.Apresentacao;

public sealed record LeituraDosPares(
    IReadOnlyList<AparelhoNoPlano>? Lista,
    DateTimeOffset? LidaEm,
    FalhaDaPerguntaDoUsoRemoto? Falha,
    DateTimeOffset? TentadaEm)
{
    public static readonly LeituraDosPares Nenhuma = new(null, null, null, null);
    public LeituraDosPares ComLista(IReadOnlyList<AparelhoNoPlano> lista, DateTimeOffset agora) =>
        new(lista, agora, null, agora);
    public LeituraDosPares ComFalha(FalhaDaPerguntaDoUsoRemoto falha, DateTimeOffset agora) =>
        this with { Falha = falha, TentadaEm = agora };
}

public sealed record DecisaoDoPar(VereditoDoPar Veredito, string? Motivo)
{
    public static DecisaoDoPar Atende(string motivo) => new(VereditoDoPar.Atende, motivo);
    public static DecisaoDoPar Recusa(string motivo) => new(VereditoDoPar.Recusa, motivo);
    public static readonly DecisaoDoPar Reler = new(VereditoDoPar.Reler, null);
}

/// Textos e montagem da tela «Plano e assinatura».
public static class PlanoEAssinatura
{
    public const string Gratuito = "free";
    public const string Personal = "personal";
    public const string Pro = "pro";

    public const string TextoSemConexao =
        "Não foi possível consultar o seu plano agora. Verifique a conexão e use \"Atualizar\". " +
        "Seus arquivos e o uso neste computador continuam normais.";

    public const string TextoAindaNaoDisponivel =
        "Os planos ainda não estão disponíveis nesta versão do serviço. Todos os recursos continuam liberados.";

    public const string TextoModeloDesligado =
        "Os planos ainda não estão em vigor. Todos os recursos continuam liberados.";

    public const string TextoSemUsoRemoto =
        "O plano atual não inclui o uso entre aparelhos (busca, cópia e impressão remotas). " +
        "Tudo neste computador continua funcionando, e os seus arquivos, índices e configurações ficam guardados.";

    public const string TextoSessao = "Entre de novo na sua conta para consultar o plano.";

    public static readonly IReadOnlyDictionary<string, string> MensagensDoTeste =
        new Dictionary<string, string>
        {
            ["teste_utilizado"] =
                "O teste gratuito já foi utilizado nesta conta. Para continuar com os recursos pagos, assine um plano.",
            ["email_nao_confirmado"] = "Confirme o seu e-mail para ativar o teste gratuito.",
            ["modelo_desligado"] = "O teste gratuito ainda não está disponível.",
            ["segredo_ausente"] =
                "O teste gratuito está indisponível no momento. Tente de novo mais tarde.",
            ["plano_invalido"] = "Escolha o Personal ou o Pro.",
            ["sem_teste_em_andamento"] = "Não há teste em andamento nesta conta.",
        };

    /// Nome do plano para a tela a partir do código da API.
    public static string NomeDoPlano(string? codigo) => codigo switch
    {
        Gratuito => "Gratuito",
        Personal => "Personal",
        Pro => "Pro",
        "business" => "Business",
        null or "" => "—",
        _ => codigo,
    };

    /// Inteiro de baixo para cima — «faltam 2 dias», não «2,3».
    public static int DiasRestantes(DateTimeOffset? fim, DateTimeOffset agora)
    {
        if (fim is not { } d) return 0;
        var dias = (d - agora).TotalDays;
        return dias <= 0 ? 0 : (int)Math.Ceiling(dias);
    }

    /// dd/mm/aaaa no fuso do dispositivo.
    public static string Data(DateTimeOffset quando, TimeZoneInfo? fuso = null)
    {
        var local = TimeZoneInfo.ConvertTime(quando, fuso ?? TimeZoneInfo.Local);
        return $"{local.Day:00}/{local.Month:00}/{local.Year:0000}";
    }

    /// `29700` → «R$ 297,00».
    public static string Valor(long centavos) =>
        $"R$ {FormatacaoPtBr.Inteiro(centavos / 100)},{centavos % 100:00}";

    /// Monta a página inteira a partir do resultado do serviço.
    public static VisaoDoPlano Montar(DadosDoPlano? dados, FalhaDaConsultaDoPlano? falha, DateTimeOffset agora,
        TimeZoneInfo? fuso = null)
    {
        if (falha is { } f)
            return VisaoDoPlano.SoMensagem(
                f == FalhaDaConsultaDoPlano.SessaoRecusada ? TextoSessao
                : f == FalhaDaConsultaDoPlano.AindaNaoDisponivel ? TextoAindaNaoDisponivel
                : TextoSemConexao,
                erro: f != FalhaDaConsultaDoPlano.AindaNaoDisponivel);

        if (dados == null)
            return VisaoDoPlano.SoMensagem(TextoSemConexao, erro: true);

        if (!dados.ModeloComercialAtivo)
        {
            var desligado = VisaoDoPlano.SoMensagem(TextoModeloDesligado);
            // Quem assinou pelo Stripe continua gerenciando pelo Stripe mesmo com o modelo comercial desligado.
            return dados.Resumo.ProvedorDaAssinatura == "stripe"
                ? desligado with { Gerenciar = AcaoDeGerenciar.SiteStripe }
                : desligado;
        }

        var r = dados.Resumo;
        var linhas = new List<(string Rotulo, string Valor)> { ("Plano", NomeDoPlano(r.Plano)) };
        linhas.Add(("Aparelhos", r.Aparelhos?.ToString(CultureInfo.InvariantCulture) ?? "—"));

        var conta = (r.ProvedorDaAssinatura) switch
        {
            "stripe" => TipoDaConta.Stripe,
            "apple" => TipoDaConta.Apple,
            "google_play" => TipoDaConta.GooglePlay,
            var p when p != null => TipoDaConta.OutroProvedor,
            _ when r.Status == "override" => TipoDaConta.Cortesia,
            _ when r.Status == "trialing" && r.Origem == "valvotra" => TipoDaConta.TesteGratuito,
            _ => TipoDaConta.SemAssinatura,
        };
        if (r.Status == "override")
            conta = TipoDaConta.Cortesia;

        switch (conta)
        {
            case TipoDaConta.Stripe:
                linhas.Add(("Contratado por", "Site (cartão, Stripe)"));
                break;
            case TipoDaConta.Apple:
                linhas.Add(("Contratado por", "App Store"));
                break;
            case TipoDaConta.GooglePlay:
                linhas.Add(("Contratado por", "Google Play"));
                break;
            case TipoDaConta.Cortesia:
                linhas.Add(("Situação", "Cortesia da Valvotra, sem cobrança"));
                break;
        }

        // Cortesia com validade a partir do ano 9000 aparece como «sem vencimento».
        var semVencimento = r.ValidoAte is { } va && va.Year >= 9000;
        if (conta == TipoDaConta.TesteGratuito && r.ValidoAte is { } fim)
            linhas.Add(("Teste gratuito até", Data(fim, fuso)));
        else if (conta == TipoDaConta.Cortesia)
            linhas.Add(("Válido até", semVencimento ? "sem vencimento" : r.ValidoAte is { } vig ? Data(vig, fuso) : "—"));
        else if (r.ValidoAte is { } valido && conta is TipoDaConta.Stripe or TipoDaConta.Apple or TipoDaConta.GooglePlay)
            linhas.Add((r.CancelamentoEm == null ? "Próxima renovação" : "Acesso até", Data(valido, fuso)));
        if (r.CancelamentoEm is { } cancela)
            linhas.Add(("Cancelamento agendado", Data(cancela, fuso)));
        if (conta is not (TipoDaConta.Apple or TipoDaConta.GooglePlay)
            && r.ValorCentavos is { } valor && r.Periodo is { } periodo)
            linhas.Add(("Valor", Valor(valor) + (periodo == "year" ? " por ano" : " por mês")));

        string? aviso = null;
        if (r.ConfirmacaoPendente)
            aviso = "A renovação está aguardando a confirmação do pagamento. Enquanto isso, o acesso continua.";
        else if (r.ProvedorDaAssinatura != null && r.Plano == Gratuito)
            aviso = r.StatusDaAssinatura == "canceled"
                ? "A assinatura foi encerrada. Para voltar aos recursos pagos, assine de novo."
                : "A assinatura está com o pagamento pendente. Regularize pelo canal em que ela foi contratada.";
        else if (conta == TipoDaConta.SemAssinatura && r.Plano == Gratuito
                 && dados.Teste?.Motivo == "teste_utilizado")
            aviso = "Os recursos pagos estão suspensos até a contratação de um plano — nada foi apagado.";

        BlocoDoTeste? bloco = null;
        if (conta is TipoDaConta.SemAssinatura or TipoDaConta.Cortesia && dados.Teste is { } teste)
        {
            if (teste.EmTeste)
            {
                var oqueTem = teste.Plano ?? Personal;
                bloco = new BlocoDoTeste(TipoDoBlocoDoTeste.Ativo,
                    $"Teste gratuito do {NomeDoPlano(oqueTem)}: {Restam(DiasRestantes(teste.TerminaEm, agora))} " +
                    $"(até {(teste.TerminaEm is { } t ? Data(t, fuso) : "—")}). " +
                    "Sem cartão e sem cobrança automática.",
                    PlanoAtual: oqueTem,
                    TrocarPara: oqueTem == Pro ? Personal : Pro);
            }
            else if (teste.Elegivel)
                bloco = new BlocoDoTeste(TipoDoBlocoDoTeste.PodeAtivar,
                    $"Experimente {teste.DiasDeTeste} dias grátis, sem cartão e sem cobrança automática. " +
                    "Escolha o Personal (até 3 aparelhos) ou o Pro (até 10). Durante o teste dá para trocar de " +
                    "plano sem mudar o prazo. Ao fim do teste, o uso entre aparelhos e os aparelhos além do plano " +
                    "gratuito deixam de valer até você assinar; os arquivos e índices deste aparelho continuam.");
            else if (teste.Motivo is not ("assinatura_vigente" or "conta_isenta" or "teste_em_andamento"))
                bloco = new BlocoDoTeste(TipoDoBlocoDoTeste.Indisponivel,
                    MensagensDoTeste.TryGetValue(teste.Motivo ?? "", out var m) ? m : MensagensDoTeste["segredo_ausente"]);
        }

        var gerenciamento = conta switch
        {
            TipoDaConta.Stripe => AcaoDeGerenciar.SiteStripe,
            TipoDaConta.Apple => AcaoDeGerenciar.AppStore,
            TipoDaConta.GooglePlay => AcaoDeGerenciar.GooglePlay,
            _ => AcaoDeGerenciar.Nenhuma,
        };

        var podeAssinarAqui = conta is TipoDaConta.SemAssinatura or TipoDaConta.Cortesia;
        var amarelinha = gerenciamento switch
        {
            AcaoDeGerenciar.AppStore =>
                "Assinatura da App Store: para mudar o plano ou cancelar, use o iPhone ou iPad — Ajustes → seu nome → Assinaturas → Valvotra.",
            AcaoDeGerenciar.GooglePlay =>
                "Assinatura do Google Play: para mudar o plano, use \"Plano e assinatura\" no Valvotra do Android; para cancelar, " +
                "use o Google Play → seu perfil → Pagamentos e assinaturas → Assinaturas → Valvotra.",
            _ => null,
        };

        return new VisaoDoPlano(
            Mensagem: null,
            MensagemDeErro: false,
            Linhas: linhas,
            Aviso: aviso,
            AvisoDeUsoRemoto: r.UsoRemoto ? null : TextoSemUsoRemoto,
            Teste: bloco,
            PodeContratar: podeAssinarAqui,
            Gerenciar: gerenciamento,
            TextoDoGerenciar: amarelinha);
    }

    private static string Restam(int dias) => dias == 1 ? "falta 1 dia" : $"faltam {dias} dias";

    /// Para a recusa do uso remoto: a mensagem de «adicionar este aparelho recusado por vaga», do lado que pode liberar vaga.
    public static string? MensagemDeLimiteDeAparelhos(string? corpoDaRecusa) =>
        corpoDaRecusa?.Contains("valvotra_limite_de_aparelhos", StringComparison.Ordinal) == true
            ? "Este computador não pôde ser adicionado: a conta já usa todos os aparelhos do plano. " +
              "Remova um aparelho em \"Aparelhos e autorização\" ou escolha um plano com mais aparelhos em \"Plano e assinatura\". " +
              "Neste computador tudo continua funcionando localmente."
            : null;
}
