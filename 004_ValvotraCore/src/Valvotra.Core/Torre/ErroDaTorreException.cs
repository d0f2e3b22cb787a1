using Valvotra.Core.Visual;

namespace Valvotra.Core.Torre;

/// <summary>
/// A troca de torre nao deu certo.
///
/// <para>O que esta excecao carrega e a etapa que caiu, junto com a
/// excecao original como interna.</para>
/// </summary>
public sealed class ErroDaTorreException : Exception
{
    /// <summary>
    /// A etapa que falhou.
    /// Carregar o nome esta na assinatura da excecao, nao na sua
    /// mensagem: o vigia nao precisa re-analisar a mensagem.
    /// </summary>
    public string Etapa { get; init; } = "";

    public ErroDaTorreException()
    {
    }

    public ErroDaTorreException(string m)
        : base(m)
    {
    }

    public ErroDaTorreException(string m, Exception i)
        : base(m, i)
    {
    }

    public static ErroDaTorreException Em(string etapa, Exception interna) =>
        new($"a torre falhou em {etapa}: {interna.GetType().Name}", interna)
        {
            Etapa = etapa,
        };
}
