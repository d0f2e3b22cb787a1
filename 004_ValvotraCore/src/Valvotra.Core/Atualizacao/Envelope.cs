using System.Net.Http.Headers;

namespace Valvotra.Core.Atualizacao;

/// <summary>Erro que já diz o que fazer — o texto segue para o relato e para a tela sem ser reformulado aqui.</summary>
public sealed class ErroDaAtualizacaoException : Exception
{
    public ErroDaAtualizacaoException(string m) : base(m)
    {
    }

    public ErroDaAtualizacaoException(string m, Exception interna) : base(m, interna)
    {
    }
}

/// <summary>
///     A resposta de uma consulta: se mudou, o envelope recebido e a ETag.
/// </summary>
public sealed record RespostaDaConsulta(bool Mudou, byte[] Envelope, string? ETag);
