using System.Buffers.Binary;
using System.IO.Compression;

namespace LorsaNex.E2EE;

/// <summary>
/// Comprime antes de cifrar.
///
/// Cifrado não se comprime: depois do AES-GCM cada byte já parece aleatório.
/// Comprime-se o claro e cifra-se o resultado.
///
/// A saída começa com o tamanho original em quatro bytes big-endian, seguido do
/// Deflate do conteúdo; um conteúdo vazio leva só o cabeçalho.
/// </summary>
public static class Compressao
{
    /// <summary>O que se aceita sair de dentro; além disso é pacote preparado, não carta.</summary>
    public const int TetoDeDescompressao = 64 * 1024 * 1024;

    public static byte[] Comprimir(ReadOnlySpan<byte> dados)
    {
        using var ms = new MemoryStream();
        
        Span<byte> tamanho = stackalloc byte[4];
        // The header holds the original length as a big-endian uint. For example, 300 bytes are
        // written as 00 00 01 2C.
        BinaryPrimitives.WriteUInt32BigEndian(tamanho, (uint)dados.Length);
        ms.Write(tamanho);

        // Empty input skips Deflate, so the output is exactly four zero bytes, and Descomprimir
        // returns an empty array for it without opening a stream.
        if (dados.Length > 0)
        {
            // leaveOpen keeps ms usable after this using disposes d at the end of the block. That
            // disposal flushes the final Deflate block before ToArray runs.
            using var d = new DeflateStream(ms, CompressionLevel.Optimal, leaveOpen: true);
            d.Write(dados);
        }
        return ms.ToArray();
    }

    /// <summary>O inverso de <see cref="Comprimir"/>; o que não sai inteiro e no tamanho do cabeçalho é recusado.</summary>
    public static byte[] Descomprimir(byte[] dados)
    {
        if (dados.Length < 4) throw new ErroDoCofre("Conteúdo sem o cabeçalho de tamanho.");
        var tamanho = BinaryPrimitives.ReadUInt32BigEndian(dados);
        // The header is checked before the array is allocated, so a forged size cannot make an
        // allocation larger than 64 MiB.
        if (tamanho > TetoDeDescompressao)
            throw new ErroDoCofre($"Conteúdo de {tamanho} bytes passa do teto de descompressão.");

        var claro = new byte[tamanho];
        if (tamanho == 0) return claro;
        try
        {
            using var d = new DeflateStream(new MemoryStream(dados, 4, dados.Length - 4), CompressionMode.Decompress);
            d.ReadExactly(claro);
            // Any byte left after the declared size is also refused, so the header and the payload
            // must agree exactly.
            if (d.ReadByte() != -1) throw new InvalidDataException();
        }
        catch (Exception e) when (e is InvalidDataException or EndOfStreamException)
        {
            throw new ErroDoCofre("Conteúdo comprimido não bate com o tamanho do cabeçalho.");
        }
        return claro;
    }
}
