namespace LorsaNex.Index;

/// <summary>Por que o índice não pôde ser usado.</summary>
internal enum IndexUnavailableReason
{
    /// <summary>O índice ainda não existe neste computador.</summary>
    Missing,

    /// <summary>O mesmo que <see cref="Missing"/>, no nome que o store usa.</summary>
    IndexMissing = Missing,

    /// <summary>O índice está num schema mais novo que este programa.</summary>
    SchemaMismatch,

    /// <summary>O Agent não está no ar para atender o pedido.</summary>
    AgentStopped,
}

/// <summary>O índice (ou o Agent que escreve nele) não está disponível.</summary>
internal sealed class IndexUnavailableException : Exception
{
    internal IndexUnavailableException(IndexUnavailableReason reason, string message, Exception? inner = null)
        : base(message, inner)
    {
        Reason = reason;
    }

    internal IndexUnavailableReason Reason { get; }
}
