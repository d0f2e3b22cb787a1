namespace Valvotra.Core.Apresentacao;

using System;

/// <summary>
/// A permissão do uso entre aparelhos, e as frases que a explicam.
/// </summary>
/// <remarks>
/// <para>
/// Da decisão saem os dois dados que o programa usa ao achar um nó:
/// <see cref="DecisaoDoUsoRemoto.Conectar"/> e <see cref="DecisaoDoUsoRemoto.ProximaPergunta"/>.
/// </para>
/// <para>
/// As razões de recusa vêm do servidor (<c>plano_sem_remoto</c>, <c>limite_de_aparelhos</c>,
/// <c>escolha_pendente</c>, <c>fora_do_plano</c>); <c>sem_resposta</c> e <c>servidor_antigo</c>
/// são do cliente.
/// </para>
/// </remarks>
public static class PermissaoDoUsoRemoto
{
    // Quatro razões de o nó estar LIGADO no servidor.
    /// <summary>Razão do Modelo Comercial desligado — tudo grátis.</summary>
    public const string ModeloComercialDesligado = "modelo_comercial_desligado";
    /// <summary>Conta isenta.</summary>
    public const string ContaIsenta = "conta_isenta";
    /// <summary>Dentro do limite de aparelhos.</summary>
    public const string DentroDoLimite = "dentro_do_limite";
    /// <summary>Escolhido entre os aparelhos do plano.</summary>
    public const string Escolhido = "escolhido";

    /// <summary>Razão de um aparelho não registrado.</summary>
    public const string NaoRegistrado = "nao_registrado";

    // Quatro razões de recusa do servidor.
    /// <summary>Plano sem uso entre aparelhos.</summary>
    public const string PlanoSemRemoto = "plano_sem_remoto";
    /// <summary>O nó passaria do limite de aparelhos da conta.</summary>
    public const string LimiteDeAparelhos = "limite_de_aparelhos";
    /// <summary>O plano diminuiu e os aparelhos da conta passaram do teto — o gestor escolhe.</summary>
    public const string EscolhaPendente = "escolha_pendente";
    /// <summary>Este aparelho ficou de fora da escolha do gestor.</summary>
    public const string ForaDoPlano = "fora_do_plano";

    /// <summary>O cliente decidiu sem resposta válida do servidor.</summary>
    public const string SemResposta = "sem_resposta";

    /// <summary>
    /// O servidor ainda não tem a função de permissão.
    /// </summary>
    public const string ServidorAntigo = "servidor_antigo";

    /// <summary>Frase da razão <c>plano_sem_remoto</c>.</summary>
    public const string TextoPlanoSemRemoto =
        "O plano Gratuito não inclui o uso entre aparelhos. A busca neste aparelho continua funcionando.";

    /// <summary>Frase da razão <c>limite_de_aparelhos</c>.</summary>
    public const string TextoLimiteDeAparelhos =
        "Este aparelho não pôde ser adicionado: a conta já usa todos os aparelhos do plano.";

    /// <summary>Frase da razão <c>escolha_pendente</c>.</summary>
    public const string TextoEscolhaPendente =
        "A conta tem mais aparelhos do que o plano permite. Escolha quais continuam com o uso entre aparelhos.";

    /// <summary>Frase da razão <c>fora_do_plano</c>.</summary>
    public const string TextoForaDoPlano =
        "Este aparelho ficou fora dos aparelhos escolhidos para o uso entre aparelhos.";

    /// <summary>Rótulo do botão que abre os planos.</summary>
    public const string BotaoVerPlanos = "Ver planos";

    /// <summary>Rótulo do botão que abre a tela da escolha de aparelhos.</summary>
    public const string BotaoEscolherAparelhos = "Escolher aparelhos";

    /// <summary>
    /// O rótulo do botão de uma <see cref="AcaoDoUsoRemoto"/>.
    /// </summary>
    /// <remarks>
    /// Sem botão sai <c>null</c>.
    /// </remarks>
    public static string? RotuloDaAcao(AcaoDoUsoRemoto acao) => acao switch
    {
        AcaoDoUsoRemoto.VerPlanos => BotaoVerPlanos,
        AcaoDoUsoRemoto.EscolherAparelhos => BotaoEscolherAparelhos,
        _ => null
    };

    /// <summary>
    /// A frase de prontidão dita quando o acesso volta.
    /// </summary>
    public const string TextoAcessoVoltou = "Seu plano foi atualizado. Os recursos já estão disponíveis.";

    /// <summary>
    /// O momento exato do troco: havia bloqueio e agora não.
    /// </summary>
    public static bool AcessoVoltou(DecisaoDoUsoRemoto antes, RespostaDoUsoRemoto? resposta)
        => !antes.Conectar && resposta is { Permitido: true };

    /// <summary>
    /// A frase que o programa fala, e o que o botão da pergunta abre.
    /// </summary>
    /// <remarks>
    /// <c>permitido</c> não fala nada. Uma recusa sem razão conhecida recebe a frase geral e o botão
    /// dos planos.
    /// </remarks>
    public static (string? Texto, AcaoDoUsoRemoto Acao) Frase(string? motivo, bool permitido)
    {
        if (!permitido)
        {
            if (motivo == PlanoSemRemoto)
                return (TextoPlanoSemRemoto, AcaoDoUsoRemoto.VerPlanos);
            if (motivo == LimiteDeAparelhos)
                return (TextoLimiteDeAparelhos, AcaoDoUsoRemoto.VerPlanos);
            if (motivo == EscolhaPendente)
                return (TextoEscolhaPendente, AcaoDoUsoRemoto.EscolherAparelhos);
            if (motivo == ForaDoPlano)
                return (TextoForaDoPlano, AcaoDoUsoRemoto.EscolherAparelhos);

            return ("O plano atual não inclui o uso entre aparelhos (busca, cópia e impressão remotas). "
                    + "Tudo neste computador continua funcionando, e os seus arquivos, índices e "
                    + "configurações ficam guardados.",
                    AcaoDoUsoRemoto.VerPlanos);
        }
        return (null, AcaoDoUsoRemoto.Nenhuma);
    }

    /// <summary>
    /// O que o servidor disse dentro do prazo, ou o que acontece sem resposta.
    /// </summary>
    /// <param name="ultima">
    /// A última resposta recebida. <c>null</c>: nó novo.
    /// </param>
    /// <param name="falha">
    /// Por que a chamada não veio, quando há falha.
    /// </param>
    /// <param name="agora">Hora de agora — injetada, para o teste fixar o tempo.</param>
    /// <param name="perguntadoEm">Quando a pergunta foi feita pela última vez.</param>
    /// <param name="cadencia">Intervalo entre perguntas; <c>null</c> é <see cref="CadenciaDoAgente"/>.</param>
    /// <remarks>
    /// <para>
    /// Servidor sem a função: o nó conecta, com <c>servidor_antigo</c>. Sem resposta, ou com uma
    /// resposta fora de <see cref="Validade"/> (velha ou no futuro): o nó conecta, com
    /// <c>sem_resposta</c>.
    /// </para>
    /// <para>
    /// Senão, vale a resposta; sem motivo, a razão é <c>sem_resposta</c> se permitida e
    /// <c>plano_sem_remoto</c> se não.
    /// </para>
    /// </remarks>
    public static DecisaoDoUsoRemoto Decidir(
        RespostaDoUsoRemoto? ultima,
        FalhaDaPerguntaDoUsoRemoto? falha,
        DateTimeOffset agora,
        DateTimeOffset? perguntadoEm = null,
        TimeSpan? cadencia = null)
    {
        var proxima = ProximaPergunta(perguntadoEm, agora, cadencia ?? CadenciaDoAgente);

        if (falha == FalhaDaPerguntaDoUsoRemoto.FuncaoInexistente)
            return new DecisaoDoUsoRemoto(
                Conectar: true,
                Motivo: ServidorAntigo,
                Texto: null,
                Acao: AcaoDoUsoRemoto.Nenhuma,
                ProximaPergunta: proxima);

        if (ultima is null ||
            agora - ultima.RecebidaEm > Validade ||
            ultima.RecebidaEm > agora + Validade)
        {
            return new DecisaoDoUsoRemoto(
                Conectar: true,
                Motivo: SemResposta,
                Texto: null,
                Acao: AcaoDoUsoRemoto.Nenhuma,
                ProximaPergunta: proxima);
        }

        var (texto, acao) = Frase(ultima.Motivo, ultima.Permitido);

        return new DecisaoDoUsoRemoto(
            Conectar: ultima.Permitido,
            Motivo: ultima.Motivo ?? (ultima.Permitido ? SemResposta : PlanoSemRemoto),
            Texto: texto,
            Acao: acao,
            ProximaPergunta: proxima,
            Plano: ultima.Plano,
            AparelhosNaConta: ultima.AparelhosNaConta,
            Limite: ultima.Limite,
            PrecisaEscolher: ultima.PrecisaEscolher);
    }

    /// <summary>
    /// A hora da próxima pergunta: a cadência depois da última, ou agora quando não houve.
    /// </summary>
    /// <remarks>
    /// A cadência nunca é menor que <see cref="IntervaloMinimo"/>.
    /// </remarks>
    public static DateTimeOffset ProximaPergunta(
        DateTimeOffset? perguntadoEm,
        DateTimeOffset agora,
        TimeSpan cadencia)
        => perguntadoEm is { } feita
            ? feita + (cadencia < IntervaloMinimo ? IntervaloMinimo : cadencia)
            : agora;

    /// <summary>
    /// Se o nó pode perguntar de novo.
    /// </summary>
    /// <remarks>
    /// Pode quando nunca perguntou, quando já passou <see cref="IntervaloMinimo"/>, ou quando a
    /// última pergunta está no futuro (relógio ajustado).
    /// </remarks>
    public static bool PodePerguntar(DateTimeOffset? perguntadoEm, DateTimeOffset agora)
        => perguntadoEm is not { } feita
           || agora - feita >= IntervaloMinimo
           || feita > agora;

    /// <summary>
    /// Quanto falta para poder perguntar, <c>TimeSpan.Zero</c> quando já se pode.
    /// </summary>
    public static TimeSpan FaltaParaPoderPerguntar(DateTimeOffset? perguntadoEm, DateTimeOffset agora)
        => PodePerguntar(perguntadoEm, agora)
            ? TimeSpan.Zero
            : perguntadoEm!.Value + IntervaloMinimo - agora;

    /// <summary>Se o atalho "Escolher aparelhos" aparece.</summary>
    /// <remarks>
    /// Aparece quando a decisão pede a escolha, ou quando a conta tem mais de um aparelho.
    /// </remarks>
    public static bool MostrarAtalhoDaEscolha(DecisaoDoUsoRemoto decisao)
        => decisao.PrecisaEscolher || decisao.AparelhosNaConta is > 1;

    /// <summary>
    /// O texto da ação no que vai e vem do servidor.
    /// </summary>
    /// <remarks>
    /// A ação é uma verdade compartilhada; o rótulo do botão não é — <see cref="RotuloDaAcao"/>
    /// é o par para a tela.
    /// </remarks>
    /// <param name="acao">A ação.</param>
    public static string AcaoNoFio(AcaoDoUsoRemoto acao) => acao switch
    {
        AcaoDoUsoRemoto.VerPlanos => "verPlanos",
        AcaoDoUsoRemoto.EscolherAparelhos => "escolherAparelhos",
        _ => "nenhuma"
    };

    /// <summary>
    /// O inverso de <see cref="AcaoNoFio"/>: texto fora da lista vira <see cref="AcaoDoUsoRemoto.Nenhuma"/>.
    /// </summary>
    /// <remarks>
    /// Texto fora da lista não falha: vale sem botão.
    /// </remarks>
    /// <param name="texto">O texto que veio do servidor.</param>
    public static AcaoDoUsoRemoto AcaoDoFio(string? texto) => texto switch
    {
        "verPlanos" => AcaoDoUsoRemoto.VerPlanos,
        "escolherAparelhos" => AcaoDoUsoRemoto.EscolherAparelhos,
        _ => AcaoDoUsoRemoto.Nenhuma
    };

    /// <summary>Por quanto tempo uma resposta do servidor vale.</summary>
    public static readonly TimeSpan Validade = TimeSpan.FromHours(24);

    /// <summary>Intervalo entre perguntas quando não se dá outro.</summary>
    public static readonly TimeSpan CadenciaDoAgente = TimeSpan.FromMinutes(15L);

    /// <summary>Intervalo mínimo entre duas perguntas.</summary>
    public static readonly TimeSpan IntervaloMinimo = TimeSpan.FromMinutes(1L);

    /// <summary>Duração do aviso de volta do acesso.</summary>
    public static readonly TimeSpan DuracaoDoAvisoDeVolta = TimeSpan.FromSeconds(6L);
}
