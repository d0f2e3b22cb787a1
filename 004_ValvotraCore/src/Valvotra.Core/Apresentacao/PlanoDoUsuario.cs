namespace Valvotra.Core.Apresentacao;

/// <summary>Como o plano aparece para o usuário.</summary>
public sealed record ResumoDoPlano(
    string Plano,
    string Status,
    string Origem,
    int? Aparelhos,
    bool UsoRemoto,
    DateTimeOffset? ValidoAte,
    string? ProvedorDaAssinatura,
    string? StatusDaAssinatura,
    DateTimeOffset? CancelamentoEm,
    long? ValorCentavos,
    string? Periodo,
    bool ConfirmacaoPendente)
{
    public string Plano { get; init; } = Plano;
}

/// <summary>Situação do teste gratuito.</summary>
public sealed record SituacaoDoTeste(
    bool Elegivel,
    string Motivo,
    bool EmTeste,
    string? Plano,
    DateTimeOffset? TerminaEm,
    int DiasDeTeste);

/// <summary>Bloco de Plano e Testes do capítulo de administração (somente apresentação).</summary>
public sealed record DadosDoPlano(
    bool ModeloComercialAtivo,
    ResumoDoPlano Resumo,
    SituacaoDoTeste Teste);

/// <summary>Linha do tempo do teste e do plano.</summary>
public sealed record BlocoDoTeste(
    TipoDoBlocoDoTeste Tipo,
    string Texto,
    string? PlanoAtual = null,
    string? TrocarPara = null);
