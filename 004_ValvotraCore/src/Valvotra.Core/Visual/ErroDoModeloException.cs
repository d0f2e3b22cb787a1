using System;

namespace Valvotra.Core.Visual;

/// <summary>
/// O arquivo do modelo carregado não é o esperado: está truncado, malformado ou tem
/// configuração diferente da conferida.
/// </summary>
public sealed class ErroDoModeloException : Exception
{
    /// <summary>
    /// Thrown for truncated or malformed input while parsing, and for any setting that differs from
    /// the expected configuration.
    /// </summary>
    public ErroDoModeloException(string m) : base(m) { }
    public ErroDoModeloException(string m, Exception inner) : base(m, inner) { }
    public ErroDoModeloException() { }
}
