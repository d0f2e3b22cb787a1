namespace LorsaNex.Par;

/// <summary>O resultado de ler um quadro de arquivo — <see cref="QuadroDeArquivo"/> preenchido só quando <see cref="ErroDeQuadroDeArquivo.Nenhum"/>.</summary>
internal readonly record struct QuadroDeArquivo(
    TipoDeQuadroDeArquivo Tipo,
    Guid Sid,
    Guid TransferId,
    ulong Offset,
    int NonceInicio,
    int CifradoInicio,
    int CifradoTamanho)
{
    /// <summary>Lê um quadro de arquivo; false se ele não tem forma válida.</summary>
    internal static bool Ler(ReadOnlySpan<byte> dados, out QuadroDeArquivo quadro) =>
        FormatoDeArquivo.Ler(dados, out quadro) == ErroDeQuadroDeArquivo.Nenhum;
}

/// <summary>
/// O formato do quadro de transferência de arquivo, de par a par. Sempre um quadro
/// inteiro por datagrama UDP: V A 1 T + sid + transferId (+ offset num <c>chunk</c>)
/// + nonce + cifrado com etiqueta.
/// </summary>
internal static class FormatoDeArquivo
{
    internal const byte Magic0 = (byte)'V';
    internal const byte Magic1 = (byte)'A';
    internal const byte Versao = 0x01;

    /// <summary>Cabecalho comum a todo quadro (V A 1 T + sid + transferId + reservado) = 40 bytes.</summary>
    internal const int CabecalhoComum = 40;
    /// <summary>
    /// CabecalhoChunk = 40 + 8 = 48.
    /// </summary>
    internal const int OffsetBytes = 8;
    internal const int CabecalhoChunk = CabecalhoComum + OffsetBytes;
    internal const int NonceBytes = 12;
    /// <summary>
    /// CargaClaraMax = 16384 - 48 - 28 = 16308. CorpoClaroMax = 16384 - 40 - 28 = 16316.
    /// </summary>
    internal const int EtiquetaBytes = 16;

    /// <summary>Quadro UDP máximo.</summary>
    internal const int QuadroMax = 16384;

    /// <summary>Overhead de cifra+selo (nonce + etiqueta).</summary>
    internal const int OverheadDoSelo = NonceBytes + EtiquetaBytes;

    /// <summary>Corpo claro máximo num <c>chunk</c> (= 16.308).</summary>
    internal const int CargaClaraMax = QuadroMax - CabecalhoChunk - OverheadDoSelo;

    /// <summary>Corpo claro máximo num quadro sem offset (= 16.316).</summary>
    internal const int CorpoClaroMax = QuadroMax - CabecalhoComum - OverheadDoSelo;

    /// <summary>Tamanho mínimo de um quadro <c>chunk</c> válido (cabeçalho + nonce + etiqueta; corpo cifrado pode ser zero).</summary>
    internal const int MinimoChunk = CabecalhoChunk + NonceBytes + EtiquetaBytes;
    /// <summary>
    /// MinimoChunk = 48 + 12 + 16 = 76. MinimoComum = 40 + 12 + 16 = 68.
    /// </summary>
    internal const int MinimoComum = CabecalhoComum + NonceBytes + EtiquetaBytes;

    /// <summary>Monta um quadro: <c>nonce</c> tem que ter 12 bytes; <c>cifrado</c> = bytes claros cifrados + 16 de etiqueta. Devolve null em vez de um quadro malformado (param inválido pelo caller).</summary>
    internal static byte[]? Escrever(TipoDeQuadroDeArquivo tipo, Guid sid, Guid transferId, ulong offset, ReadOnlySpan<byte> nonce,
        ReadOnlySpan<byte> cifrado)
    {
        if (nonce.Length != NonceBytes) return null;
        if (cifrado.Length < EtiquetaBytes) return null; // toda cifra tem 16 de etiqueta, até num claro de zero bytes
        // Only chunks carry an offset. Any other type must pass 0.
        if (tipo != TipoDeQuadroDeArquivo.Chunk && offset != 0) return null;
        int cabecalho = tipo == TipoDeQuadroDeArquivo.Chunk ? CabecalhoChunk : CabecalhoComum;
        int total = cabecalho + NonceBytes + cifrado.Length;
        // Example: a non-chunk frame allows at most 16384 - 40 - 12 = 16332 cipher bytes.
        if (total > QuadroMax) return null;
        byte[] dados = new byte[total];
        dados[0] = Magic0; dados[1] = Magic1; dados[2] = Versao; dados[3] = (byte)tipo;
        // The buffer is always at least 68 bytes, so both 16-byte writes fit. Bytes 36 to 39 stay
        // zero as the reserved field.
        sid.TryWriteBytes(dados.AsSpan(4), bigEndian: true, out _);
        transferId.TryWriteBytes(dados.AsSpan(20), bigEndian: true, out _);
        if (tipo == TipoDeQuadroDeArquivo.Chunk)
            System.Buffers.Binary.BinaryPrimitives.WriteUInt64BigEndian(dados.AsSpan(CabecalhoComum), offset);
        nonce.CopyTo(dados.AsSpan(cabecalho));
        cifrado.CopyTo(dados.AsSpan(cabecalho + NonceBytes));
        return dados;
    }

    /// <summary>Lê um quadro: <see cref="ErroDeQuadroDeArquivo.Nenhum"/> e <paramref name="lido"/> preenchido, ou a causa da falha. Não confere o dono do sid.</summary>
    internal static ErroDeQuadroDeArquivo Ler(ReadOnlySpan<byte> q, out QuadroDeArquivo lido)
    {
        lido = default;
        if (q.Length > QuadroMax) return ErroDeQuadroDeArquivo.LongoDemais;
        // Checked before reading bytes 0 to 39.
        if (q.Length < CabecalhoComum) return ErroDeQuadroDeArquivo.CurtoDemais;
        if (q[0] != Magic0 || q[1] != Magic1) return ErroDeQuadroDeArquivo.MagicInvalido;
        if (q[2] != Versao) return ErroDeQuadroDeArquivo.VersaoInvalida;
        if (!Enum.IsDefined(typeof(TipoDeQuadroDeArquivo), q[3])) return ErroDeQuadroDeArquivo.TipoDesconhecido;
        // Bytes 36 to 39 are reserved and must be zero.
        for (int i = 36; i < CabecalhoComum; i++) if (q[i] != 0) return ErroDeQuadroDeArquivo.ReservadoNaoZero;

        var tipo = (TipoDeQuadroDeArquivo)q[3];
        bool chunk = tipo == TipoDeQuadroDeArquivo.Chunk;
        int cabecalho = chunk ? CabecalhoChunk : CabecalhoComum;
        int minimo = chunk ? MinimoChunk : MinimoComum;
        // Enforces the per-type minimum, so the nonce and a 16-byte tag are always present.
        if (q.Length < minimo) return ErroDeQuadroDeArquivo.CurtoDemais;
        int nonceInicio = cabecalho;
        int cifradoInicio = cabecalho + NonceBytes;
        lido = new QuadroDeArquivo(
            tipo,
            new Guid(q.Slice(4, 16), bigEndian: true),
            new Guid(q.Slice(20, 16), bigEndian: true),
            chunk ? System.Buffers.Binary.BinaryPrimitives.ReadUInt64BigEndian(q.Slice(CabecalhoComum, OffsetBytes)) : 0,
            nonceInicio,
            cifradoInicio,
            q.Length - cifradoInicio);
        return ErroDeQuadroDeArquivo.Nenhum;
    }
}
