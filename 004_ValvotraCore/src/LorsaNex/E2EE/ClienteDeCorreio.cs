namespace LorsaNex.E2EE;

/// <summary>O que falhar sem chegar ao correio: nem resposta houve.</summary>
public sealed class ErroDoCorreio : Exception
{
    /// <summary>
    /// Carries only a message; no inner exception is attached.
    /// </summary>
    public ErroDoCorreio(string mensagem) : base(mensagem) { }
}
