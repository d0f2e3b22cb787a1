namespace LorsaNex.Par;

/// <summary>Como terminou o pedido de uma miniatura a um par.</summary>
internal abstract record DesfechoDaMiniatura
{
    private DesfechoDaMiniatura() { }

    /// <summary>O JPEG chegou inteiro e conferido.</summary>
    internal sealed record Recebida(byte[] Jpeg, int Largura, int Altura, string? Assinatura) : DesfechoDaMiniatura;

    /// <summary>O outro lado recusou, com o código de erro do quadro.</summary>
    internal sealed record Recusada(CodigoDeErroDeArquivo Codigo) : DesfechoDaMiniatura;

    internal sealed record Cancelada : DesfechoDaMiniatura;

    internal sealed record Falhou(string Motivo) : DesfechoDaMiniatura;
}
