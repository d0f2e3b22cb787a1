namespace LorsaNex.Par;

using System;
using System.Buffers.Binary;
using System.Collections.Generic;

internal readonly record struct QuadroDeBuscaNoPar(
    TipoDeQuadroDeBusca Tipo, Guid Sid, Guid MessageId, uint Chunk, uint Total, int CorpoInicio, int CorpoTamanho);

/// <summary>
/// Os quadros da busca de cliente no <c>datachannel</c> do par, em binário.
///
/// <para>Quadro: 44 bytes de cabeçalho + corpo até 16340. O cabeçalho carrega marca, versão, tipo,
/// <b>Sid + MessageId + Chunk/Total</b>, para a mensagem poder ser remontada.</para>
/// </summary>
internal static class FormatoDaBuscaNoPar
{
    internal const byte Marca0 = (byte)'V';
    internal const byte Marca1 = (byte)'B';
    internal const byte Versao = 1;

    /// <summary>Tamanho máximo de um quadro (16 KB).</summary>
    internal const int QuadroMax = 16 * 1024;

    /// <summary>Bytes na frente do corpo: 4 (marca+versão+tipo) + 16 (Sid) + 16 (MessageId) + 4 (Chunk) + 4 (Total).</summary>
    internal const int Cabecalho = 4 + 16 + 16 + 4 + 4;

    /// <summary>
    /// 16,384 − 44 = 16,340 body bytes per frame.
    /// </summary>
    internal const int CargaMax = QuadroMax - Cabecalho;

    /// <summary>Teto de chunks por mensagem.</summary>
    internal const uint MaximoDeChunks = 256;

    /// <summary>
    /// 256 × 16,340 = 4,183,040 bytes per message at most.
    /// </summary>
    internal const int MaximoDeBytesPorMensagem = (int)MaximoDeChunks * CargaMax;

    private static void PorUInt32(uint v, Span<byte> d, int i)
    {
        // Written big-endian, the same byte order used for the Guids, and read back by LeUInt32.
        for (var b = 0; b < 4; b++) d[i + b] = (byte)(v >> ((3 - b) * 8));
    }

    private static uint LeUInt32(ReadOnlySpan<byte> d, int i)
    {
        var v = 0U;
        for (var b = 0; b < 4; b++) v = (v << 8) | d[i + b];
        return v;
    }

    /// <summary>Monta UM quadro (cabeçalho + corpo). Corpo ≤ <see cref="CargaMax"/> — fragmentar é tarefa do chamador.</summary>
    internal static byte[]? Escrever(TipoDeQuadroDeBusca tipo, Guid sid, Guid messageId, uint chunk, uint total, ReadOnlySpan<byte> corpo)
    {
        if (!Enum.IsDefined(tipo)) return null;
        // Chunk is a zero-based index, so it must be less than total. Total must be between 1 and
        // 256.
        if (total == 0 || total > MaximoDeChunks || chunk >= total) return null;
        // Empty bodies are rejected, so every frame is longer than the header. Ler depends on
        // this.
        if (corpo.Length == 0 || corpo.Length > CargaMax) return null;

        var q = new byte[Cabecalho + corpo.Length];
        q[0] = Marca0;
        q[1] = Marca1;
        q[2] = Versao;
        q[3] = (byte)tipo;
        sid.TryWriteBytes(q.AsSpan(4, 16), bigEndian: true, out _);
        messageId.TryWriteBytes(q.AsSpan(20, 16), bigEndian: true, out _);
        PorUInt32(chunk, q, 36);
        PorUInt32(total, q, 40);
        corpo.CopyTo(q.AsSpan(Cabecalho));
        return q;
    }

    /// <summary>
    /// Fragmenta uma mensagem num chunk por ≤ <see cref="CargaMax"/> bytes. A soma dos corpos devolve
    /// o original. <c>null</c> se estoura <see cref="MaximoDeBytesPorMensagem"/>.
    /// </summary>
    internal static List<byte[]>? Partir(TipoDeQuadroDeBusca tipo, Guid sid, Guid messageId, ReadOnlySpan<byte> corpo)
    {
        if (corpo.Length == 0 || corpo.Length > MaximoDeBytesPorMensagem) return null;
        // Ceiling division. For example, 16,341 bytes gives 2 chunks, and the second one carries 1
        // byte.
        var total = (uint)((corpo.Length + CargaMax - 1) / CargaMax);
        var quadros = new List<byte[]>((int)total);
        uint i = 0;
        for (var ini = 0; ini < corpo.Length; ini += CargaMax)
        {
            var tam = Math.Min(CargaMax, corpo.Length - ini);
            var q = Escrever(tipo, sid, messageId, i, total, corpo.Slice(ini, tam));
            if (q is null) return null; // inalcançável com as guardas acima — defesa de contrato
            quadros.Add(q);
            i++;
        }
        return quadros;
    }

    /// <summary>
    /// Lê UM quadro de um buffer exato (a mensagem do datachannel já vem com o tamanho certo — não há
    /// stream para acumular). <paramref name="lido"/> só é válido quando devolve
    /// <see cref="ErroDeQuadroDeBusca.Nenhum"/>; o chamador descarta o que não é Nenhum.
    /// </summary>
    internal static ErroDeQuadroDeBusca Ler(ReadOnlySpan<byte> q, out QuadroDeBuscaNoPar lido)
    {
        lido = default;
        if (q.Length > QuadroMax) return ErroDeQuadroDeBusca.LongoDemais;
        // A frame holding only the header fails here, since Escrever never produces one.
        if (q.Length <= Cabecalho) return ErroDeQuadroDeBusca.CurtoDemais;
        if (q[0] != Marca0 || q[1] != Marca1) return ErroDeQuadroDeBusca.MarcaInvalida;
        if (q[2] != Versao) return ErroDeQuadroDeBusca.VersaoInvalida;
        if (!Enum.IsDefined(typeof(TipoDeQuadroDeBusca), q[3])) return ErroDeQuadroDeBusca.TipoDesconhecido;
        var chunk = LeUInt32(q, 36);
        var total = LeUInt32(q, 40);
        if (total == 0 || total > MaximoDeChunks || chunk >= total) return ErroDeQuadroDeBusca.TamanhoIncoerente;

        // The body is returned as an offset and length into q. The caller must slice it before q
        // is reused.
        lido = new QuadroDeBuscaNoPar(
            (TipoDeQuadroDeBusca)q[3],
            new Guid(q.Slice(4, 16), bigEndian: true),
            new Guid(q.Slice(20, 16), bigEndian: true),
            chunk,
            total,
            Cabecalho,
            q.Length - Cabecalho);
        return ErroDeQuadroDeBusca.Nenhum;
    }
}
