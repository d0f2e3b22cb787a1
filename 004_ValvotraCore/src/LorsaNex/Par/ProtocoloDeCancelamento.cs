/*
 * Encodes and decodes the bodies of the file and thumbnail transfer frames, with integers in
 * big-endian order and text in UTF-8. Each writer has a reader that reverses it. Readers return
 * null or an Invalido verdict on a short, oversized or malformed body instead of throwing. Frame
 * codes outside the known enum values come back as Desconhecido rather than failing.
 */
using System.Buffers.Binary;
using System.Text;

namespace LorsaNex.Par;

/// <summary>Os corpos dos frames de transferencia de arquivo e de miniatura, incluindo o CANCELA.</summary>
internal static class CorposDeArquivo
{
    /// <summary>
    /// Width of the signed 64-bit size field that opens the start and end bodies.
    /// </summary>
    internal const int TamanhoBytes = 8;
    internal const int Sha256Bytes = 32;
    /// <summary>O unico formato de miniatura que este par entende. Um diverso e recusado, nunca traduzido.</summary>
    internal const byte FormatoJpeg = 1;
    /// <summary>A versao do saneador INTEGRADO no par. Duas copias deste codigo nao compartilham clas- se, portanto tambem nao compartilham esta constante: cada uma tem a sua, e o par exige o valor que compila aqui.</summary>
    internal const byte VersaoDeSanitizacao = 1;
    /// <summary>O maior lado que uma miniatura pode ter. Acima disto nao e miniatura, e irmao desconhecido.</summary>
    internal const int LadoMaximoDeMiniatura = 512;
    /// <summary>O tamanho FIXO do inicio de uma miniatura: 8 do TAMANHO, tres u16 (largura, altura, lado maximo), o formato e a versao. Tudo o que vem a seguir e a assinatura.</summary>
    internal const int InicioDeMiniaturaFixo = 16;

    /// <summary>
    /// A plain pedido is the UTF-8 row key with no length prefix, so the whole body is the key.
    /// </summary>
    internal static byte[] Pedido(string rowKey) => Encoding.UTF8.GetBytes(rowKey);

    internal static string? LerPedido(ReadOnlySpan<byte> corpo)
    {
        // An empty body is rejected, so a row key read back from a pedido is never empty.
        if (corpo.Length == 0)
            return null;

        try
        {
            return Encoding.UTF8.GetString(corpo);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Layout is [8 size][name]; the name has no length field and runs to the end of the body. For
    /// example, size 10 and name "a.txt" give 13 bytes.
    /// </summary>
    internal static byte[] Inicio(long tamanho, string nome)
    {
        var nomeBytes = Encoding.UTF8.GetBytes(nome);
        var corpo = new byte[TamanhoBytes + nomeBytes.Length];
        BinaryPrimitives.WriteInt64BigEndian(corpo.AsSpan(0, TamanhoBytes), tamanho);
        nomeBytes.CopyTo(corpo.AsSpan(TamanhoBytes));
        return corpo;
    }

    internal static (long Tamanho, string NomeOriginal)? LerInicio(ReadOnlySpan<byte> corpo)
    {
        if (corpo.Length < TamanhoBytes)
            return null;

        var tamanho = BinaryPrimitives.ReadInt64BigEndian(corpo[..TamanhoBytes]);
        // A negative size cannot describe a transfer, so it is rejected before the name is
        // decoded.
        if (tamanho < 0)
            return null;

        try
        {
            return (tamanho, Encoding.UTF8.GetString(corpo[TamanhoBytes..]));
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// The end body is always exactly 40 bytes: the final size and then the 32-byte SHA-256 digest.
    /// </summary>
    internal static byte[] Fim(long tamanho, ReadOnlySpan<byte> sha256)
    {
        var corpo = new byte[TamanhoBytes + Sha256Bytes];
        BinaryPrimitives.WriteInt64BigEndian(corpo.AsSpan(0, TamanhoBytes), tamanho);
        sha256.CopyTo(corpo.AsSpan(TamanhoBytes, Sha256Bytes));
        return corpo;
    }

    internal static (long Tamanho, byte[] Sha256)? LerFim(ReadOnlySpan<byte> corpo)
    {
        // Only an exact 40-byte body is accepted, so trailing or missing digest bytes make the
        // frame unreadable.
        if (corpo.Length != TamanhoBytes + Sha256Bytes)
            return null;

        var tamanho = BinaryPrimitives.ReadInt64BigEndian(
            corpo[..TamanhoBytes]);
        if (tamanho < 0)
            return null;

        // ToArray gives the caller its own copy of the digest, independent of the frame buffer.
        return (tamanho, corpo[TamanhoBytes..].ToArray());
    }

    internal static byte[] Erro(CodigoDeErroDeArquivo codigo)
    {
        // The error body is the code as a 2-byte big-endian unsigned value.
        var corpo = new byte[2];
        BinaryPrimitives.WriteUInt16BigEndian(corpo, (ushort)codigo);
        return corpo;
    }

    internal static CodigoDeErroDeArquivo? LerErro(ReadOnlySpan<byte> corpo)
    {
        if (corpo.Length != 2)
            return null;

        var valor = BinaryPrimitives.ReadUInt16BigEndian(corpo);
        // Values this build does not know map to Desconhecido instead of failing, so a newer
        // peer's code still reads as an error.
        return Enum.IsDefined(typeof(CodigoDeErroDeArquivo), valor)
            ? (CodigoDeErroDeArquivo)valor
            : CodigoDeErroDeArquivo.Desconhecido;
    }

    // --- Miniaturas --------------------------------------------------------------------------
    //
    // O pedido carrega DOIS comprimentos de DOIS bytes, e portanto cada chave cabe em 65535 bytes:
    //   [2 RowKeyLen][RowKey][2 AssLen][Ass][2 LadoMax][1 Formato][1 Versao]

    internal static byte[] PedidoDeMiniatura(string rowKey, string? assinatura, int ladoMax, byte formato, byte versao)
    {
        var chave = Encoding.UTF8.GetBytes(rowKey);
        var assinaturaBytes = Encoding.UTF8.GetBytes(assinatura ?? "");
        // Each length must fit its 2-byte field. Any oversized field raises the same exception,
        // named after rowKey.
        if (chave.Length > ushort.MaxValue || assinaturaBytes.Length > ushort.MaxValue || ladoMax is < 0 or > ushort.MaxValue)
            throw new ArgumentOutOfRangeException(nameof(rowKey));

        // Example: key "ab", no signature and ladoMax 256 give 2+2+2+0+2+1+1 = 10 bytes. A null
        // signature is written as length 0.
        var corpo = new byte[2 + chave.Length + 2 + assinaturaBytes.Length + 2 + 1 + 1];
        var i = 0;
        BinaryPrimitives.WriteUInt16BigEndian(corpo.AsSpan(i), (ushort)chave.Length); i += 2;
        chave.CopyTo(corpo, i); i += chave.Length;
        BinaryPrimitives.WriteUInt16BigEndian(corpo.AsSpan(i), (ushort)assinaturaBytes.Length); i += 2;
        assinaturaBytes.CopyTo(corpo, i); i += assinaturaBytes.Length;
        BinaryPrimitives.WriteUInt16BigEndian(corpo.AsSpan(i), (ushort)ladoMax); i += 2;
        corpo[i++] = formato;
        corpo[i] = versao;
        return corpo;
    }

    internal static LeituraDePedidoDeMiniatura LerPedidoDeMiniatura(ReadOnlySpan<byte> corpo, out PedidoDeMiniatura pedido)
    {
        pedido = default;
        // This decoder throws on invalid UTF-8, and that exception is an ArgumentException, so
        // malformed text reaches the Invalido branch below.
        var utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

        try
        {
            if (corpo.Length < 2)
                return LeituraDePedidoDeMiniatura.Invalido;

            var chaveLen = BinaryPrimitives.ReadUInt16BigEndian(corpo);
            var i = 2;
            // An empty key is invalid. The check also makes sure the key and the following 2-byte
            // signature length fit in the body.
            if (chaveLen == 0 || corpo.Length < i + chaveLen + 2)
                return LeituraDePedidoDeMiniatura.Invalido;

            var rowKey = utf8.GetString(corpo.Slice(i, chaveLen));
            i += chaveLen;
            var assinaturaLen = BinaryPrimitives.ReadUInt16BigEndian(corpo[i..]);
            i += 2;
            // After the signature exactly 4 bytes must remain (2 for ladoMax, then format and
            // version), so a body with extra bytes is rejected.
            if (corpo.Length != i + assinaturaLen + 4)
                return LeituraDePedidoDeMiniatura.Invalido;

            // A zero-length signature reads back as null, matching how the writer encodes a null
            // signature.
            var assinatura = assinaturaLen == 0 ? null : utf8.GetString(corpo.Slice(i, assinaturaLen));
            i += assinaturaLen;
            var ladoMax = BinaryPrimitives.ReadUInt16BigEndian(corpo[i..]);
            i += 2;
            var formato = corpo[i++];
            var versao = corpo[i];
            // The requested side must lie in 1..512.
            if (ladoMax > LadoMaximoDeMiniatura || ladoMax == 0)
                return LeituraDePedidoDeMiniatura.Invalido;

            pedido = new PedidoDeMiniatura(rowKey, assinatura, ladoMax, formato, versao);
            // A format or version other than the local ones still fills pedido, but it returns
            // ConversaoNecessaria instead of Ok.
            return formato == FormatoJpeg && versao == VersaoDeSanitizacao
                ? LeituraDePedidoDeMiniatura.Ok
                : LeituraDePedidoDeMiniatura.ConversaoNecessaria;
        }
        catch (ArgumentException)
        {
            pedido = default;
            return LeituraDePedidoDeMiniatura.Invalido;
        }
    }

    /// <summary>
    /// Layout: size at 0–7, width at 8, height at 10, ladoMax at 12, format at 14, version at 15,
    /// then the signature from 16 to the end. Example: signature "abc" gives 19 bytes.
    /// </summary>
    internal static byte[] InicioDeMiniatura(long tamanho, int largura, int altura, int ladoMax, byte formato, byte versao, string? assinaturaAtual)
    {
        var assinatura = Encoding.UTF8.GetBytes(assinaturaAtual ?? "");
        var corpo = new byte[InicioDeMiniaturaFixo + assinatura.Length];
        BinaryPrimitives.WriteInt64BigEndian(corpo.AsSpan(0, 8), tamanho);
        // The checked casts raise OverflowException for any dimension outside 0..65535 rather than
        // truncating it.
        BinaryPrimitives.WriteUInt16BigEndian(corpo.AsSpan(8, 2), checked((ushort)largura));
        BinaryPrimitives.WriteUInt16BigEndian(corpo.AsSpan(10, 2), checked((ushort)altura));
        BinaryPrimitives.WriteUInt16BigEndian(corpo.AsSpan(12, 2), checked((ushort)ladoMax));
        corpo[14] = formato;
        corpo[15] = versao;
        assinatura.CopyTo(corpo, InicioDeMiniaturaFixo);
        return corpo;
    }

    internal static InicioDeMiniatura? LerInicioDeMiniatura(ReadOnlySpan<byte> corpo)
    {
        if (corpo.Length < InicioDeMiniaturaFixo)
            return null;

        var tamanho = BinaryPrimitives.ReadInt64BigEndian(corpo);
        if (tamanho < 0)
            return null;

        try
        {
            var assinatura = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true)
                .GetString(corpo[InicioDeMiniaturaFixo..]);
            // Dimensions, format and version are returned as read; comparing them against the
            // local limits is left to the caller.
            return new InicioDeMiniatura(
                tamanho,
                BinaryPrimitives.ReadUInt16BigEndian(corpo[8..10]),
                BinaryPrimitives.ReadUInt16BigEndian(corpo[10..12]),
                BinaryPrimitives.ReadUInt16BigEndian(corpo[12..14]),
                corpo[14],
                corpo[15],
                assinatura.Length == 0 ? null : assinatura);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// The cancel body is a single byte holding the reason.
    /// </summary>
    internal static byte[] Cancela(MotivoDeCancelamento motivo) => [(byte)motivo];

    internal static MotivoDeCancelamento? LerCancela(ReadOnlySpan<byte> corpo)
    {
        if (corpo.Length != 1)
            return null;

        // A byte outside the known reasons becomes Desconhecido, while a body that is not exactly
        // one byte returns null.
        return Enum.IsDefined(typeof(MotivoDeCancelamento), corpo[0])
            ? (MotivoDeCancelamento)corpo[0]
            : MotivoDeCancelamento.Desconhecido;
    }
}
