namespace Valvotra.Core.Visual;

/// <summary>O banco do índice visual não abriu ou não pôde ser lido.</summary>
public sealed class IndiceVisualIndisponivelException : Exception
{
    public IndiceVisualIndisponivelException(string mensagem, Exception? interna = null)
        : base(mensagem, interna) { }
}

/// <summary>
/// O vetor é de um espaço de embedding diferente do já gravado no índice: misturá-los
/// tornaria o cosseno de mentira.
/// </summary>
public sealed class EspacoDeEmbeddingIncompativelException : Exception
{
    public EspacoDeEmbeddingIncompativelException(string espacoDoIndice, string espacoDoVetor)
        : base($"o índice visual está no espaço '{espacoDoIndice}' e o vetor veio de '{espacoDoVetor}'")
    {
        EspacoDoIndice = espacoDoIndice;
        EspacoDoVetor = espacoDoVetor;
    }

    public string EspacoDoIndice { get; }
    public string EspacoDoVetor { get; }
}
