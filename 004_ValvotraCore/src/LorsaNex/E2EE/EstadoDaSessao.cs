namespace LorsaNex.E2EE;

/// <summary>Onde a sessão está no acordo. Nasce pendente; fica viva quando as chaves saem.</summary>
public enum EstadoDaSessao
{
    Pendente,
    Viva,
}
