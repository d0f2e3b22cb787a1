using System;

namespace Valvotra.Core.Apresentacao;

/// <summary>Um aparelho da conta e a sua situação no plano.</summary>
public sealed record AparelhoNoPlano(
    Guid ValvotraId,
    string Nome,
    string? Apelido,
    string? Plataforma,
    DateTimeOffset? VistoEm,
    bool Ativo,
    string? Motivo,
    bool Escolhido,
    int Limite,
    bool PrecisaEscolher);
