namespace LorsaNex.Par;

/// <summary>A discagem a um par foi recusada porque a autorização do par caiu enquanto discava.</summary>
internal sealed class ErroDeAutorizacaoDoPar(string motivo, Exception? causa)
    : Exception("o par não está mais autorizado: " + motivo, causa)
{
    internal string Motivo { get; } = motivo;
}
