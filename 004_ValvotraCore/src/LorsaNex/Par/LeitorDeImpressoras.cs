using System.Text.Json;

namespace LorsaNex.Par;

/// <summary>Uma mudança feita por fora do canal de configuração, apurada contra o que o par sabe.</summary>
internal sealed record DescobertaDeImpressoras(EscolhaDeImpressao Escolha, bool Mudou);

/// <summary>O que do disco entra numa sessão nova, já conferido.</summary>
internal sealed record LeituraDaPreferencia(
    ProcedenciaDaEscolha Procedencia,
    bool Ligada,
    IReadOnlyList<string> Impressoras,
    IReadOnlyList<string>? Conhecidas = null);
