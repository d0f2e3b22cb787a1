namespace LorsaNex.E2EE;

/// <summary>O que a fixação diz do material que acabou de chegar.</summary>
public abstract record Veredito
{
    /// <summary>Nunca o fixaram: a primeira conversa com o aparelho.</summary>
    public sealed record Desconhecido() : Veredito;

    /// <summary>A mesma chave com o mesmo período.</summary>
    public sealed record JaConhecido() : Veredito;

    /// <summary>Reinstalação: o período subiu em relação ao fixado.</summary>
    public sealed record Reinstalado(uint EpocaFixada, uint EpocaNova) : Veredito;

    /// <summary>Chave diferente com o mesmo período do fixado.</summary>
    public sealed record ChaveTrocada(uint EpocaFixada) : Veredito;

    /// <summary>Período mais baixo que o fixado.</summary>
    public sealed record EpocaRebaixada(uint EpocaFixada, uint EpocaOferecida) : Veredito;
}
