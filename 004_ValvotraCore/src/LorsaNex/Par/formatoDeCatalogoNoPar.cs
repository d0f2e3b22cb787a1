namespace LorsaNex.Par;

// O resultado de ler um quadro (V K 1 T+sid+msgId+chunk+total+corpo). O corpo
// fica fora daqui — vamos direto a uma janela dentro de `q` (`CorpoInicio`/`CorpoTamanho`),
// sem copiar (algumas janelas são do tamanho de um quadro lotado).
internal readonly record struct QuadroDeCatalogoNoPar(
    TipoDeQuadroDeCatalogo Tipo,
    Guid Sid,
    Guid MessageId,
    uint Chunk,
    uint Total,
    int CorpoInicio,
    int CorpoTamanho);

// O formato do buscar/resposta de catálogo em partes: `V K 1 T sid(16) msgId(16)
// chunk(4) total(4) corpo` (44 bytes de cabeçalho). Um catálogo inteiro sai em
// quadros de no máximo 16.340 bytes de carga, cada um com `chunk` (posição) e
// `total` (carimbo), mais o `messageId` da mensagem. Os chunks viajam como
// datagramas UDP independentes. Mesma `Escrever` para os dois lados.
internal static class FormatoDeCatalogoNoPar
{
    internal const byte Magic0 = (byte)'V';
    internal const byte Magic1 = (byte)'K';
    internal const byte Versao = 0x01;

    /// <summary>
    /// Cap on a whole datagram, header included. Ler refuses anything longer with LongoDemais
    /// before it reads any byte.
    /// </summary>
    internal const int QuadroMax = 16384;

    // O número máximo de chunks que uma mensagem pode ter.
    internal const uint MaximoDeChunks = 64;

    /// <summary>
    /// The header is 4 bytes (V, K, version, type), 16 + 16 for sid and messageId, and 4 + 4 for
    /// chunk and total: 4 + 32 + 8 = 44.
    /// </summary>
    internal const int Cabecalho = 44;

    /// <summary>Tamanho máximo da carga por quadro (sem o cabeçalho) = 16.384 − 44.</summary>
    internal const int CargaMax = QuadroMax - Cabecalho; // 16.340
    /// <summary>Total de bytes que uma mensagem pode ter — o produto dos dois limites
    /// acima (64 × 16.340 = 1.045.760 ≈ 1 MiB).</summary>
    internal const int MaximoDeBytesPorMensagem = (int)MaximoDeChunks * CargaMax;

    // Inteiros de 32 bits em big endian.
    private static void PorUInt32(uint v, Span<byte> d, int i)
    { for (int k = 0; k < 4; k++) d[i + k] = (byte)(v >> (8 * (3 - k))); }
    /// <summary>
    /// Reads the 4 bytes at i as big endian, so 00 00 01 02 gives 258.
    /// </summary>
    private static uint LeUInt32(ReadOnlySpan<byte> d, int i)
    { uint v = 0; for (int k = 0; k < 4; k++) v = (v << 8) | d[i + k]; return v; }

    /// <summary>O preenchimento inteiro de um quadro. Nulo, e o caller troca por
    /// um <see cref="ErroDeQuadroDeCatalogo"/>, quando o chunk estiver fora da janela
    /// ou o corpo vier vazio ou grande demais.
    /// </summary>
    internal static byte[]? Escrever(TipoDeQuadroDeCatalogo tipo, Guid sid, Guid messageId, uint chunk, uint total, ReadOnlySpan<byte> corpo)
    {
        // These are the same rules Ler enforces on arrival, so a frame written here passes them:
        // total from 1 to 64, and chunk from 0 to total − 1.
        if (total == 0 || total > MaximoDeChunks || chunk >= total) return null;
        // An empty body is refused here because Ler treats a bare 44-byte header as CurtoDemais.
        if (corpo.Length == 0 || corpo.Length > CargaMax) return null;
        var dados = new byte[Cabecalho + corpo.Length];
        dados[0] = Magic0; dados[1] = Magic1; dados[2] = Versao; dados[3] = (byte)tipo;
        // Fixed offsets: sid at 4–19, messageId at 20–35, chunk at 36–39, total at 40–43, and the
        // body from 44.
        sid.TryWriteBytes(dados.AsSpan(4), bigEndian: true, out _);
        messageId.TryWriteBytes(dados.AsSpan(20), bigEndian: true, out _);
        PorUInt32(chunk, dados, 36);
        PorUInt32(total, dados, 40);
        corpo.CopyTo(dados.AsSpan(Cabecalho));
        return dados;
    }

    /// <summary>Parte uma mensagem (a carga de um resultado de catálogo) em tantos
    /// quadros de no máximo 16.340 bytes quanto preciso, todos com o mesmo
    /// <paramref name="messageId"/> e carimbo de <c>chunk</c>/<c>total</c>.
    /// Se a mensagem for grande demais ou o corpo vier vazio, devolve nulo (o caller
    /// transforma num erro nomeado) em vez de um quadro malformado.</summary>
    internal static List<byte[]>? Partir(TipoDeQuadroDeCatalogo tipo, Guid sid, Guid messageId, ReadOnlySpan<byte> corpo)
    {
        if (corpo.Length == 0 || corpo.Length > MaximoDeBytesPorMensagem) return null;
        // Ceiling division. 20.000 bytes give total 2, split into a 16.340-byte chunk and a
        // 3.660-byte one. 1.045.760 bytes give exactly 64.
        uint total = (uint)((corpo.Length + CargaMax - 1) / CargaMax);
        var quadros = new List<byte[]>((int)total);
        uint chunk = 0;
        for (int inicio = 0; inicio < corpo.Length; inicio += CargaMax)
        {
            int tamanho = Math.Min(CargaMax, corpo.Length - inicio);
            byte[]? quadro = Escrever(tipo, sid, messageId, chunk, total, corpo.Slice(inicio, tamanho));
            // After the size check above, each slice has 1 to 16.340 bytes and chunk < total ≤ 64,
            // so Escrever's rules hold. A null would still drop the whole message rather than part
            // of it.
            if (quadro == null) return null;
            quadros.Add(quadro);
            chunk++;
        }
        return quadros;
    }

    /// <summary>Lê um quadro de catálogo (datagrama UDP):
    /// <see cref="ErroDeQuadroDeCatalogo.Nenhum"/> e as partes preenchidas (o corpo
    /// como uma janela dentro de <paramref name="q"/>, sem copiar),
    /// ou a causa da falha na ordem: tamanho, magic, versão, tipo,
    /// coerência de chunks.
    /// Ler é separar a causa de um quadro ruim, não decidir o que fazer com um bom.</summary>
    internal static ErroDeQuadroDeCatalogo Ler(ReadOnlySpan<byte> q, out QuadroDeCatalogoNoPar lido)
    {
        lido = default;
        // Length is checked before anything else, so a short or oversized datagram never reaches
        // the fixed-offset reads below.
        if (q.Length > QuadroMax) return ErroDeQuadroDeCatalogo.LongoDemais;
        if (q.Length < Cabecalho) return ErroDeQuadroDeCatalogo.CurtoDemais;
        if (q.Length == Cabecalho) return ErroDeQuadroDeCatalogo.CurtoDemais; // cabeçalho sem nada à frente
        if (q[0] != Magic0 || q[1] != Magic1) return ErroDeQuadroDeCatalogo.MagicInvalido;
        if (q[2] != Versao) return ErroDeQuadroDeCatalogo.VersaoInvalida;
        if (!Enum.IsDefined(typeof(TipoDeQuadroDeCatalogo), q[3])) return ErroDeQuadroDeCatalogo.TipoDesconhecido;

        uint total = LeUInt32(q, 40);
        uint chunk = LeUInt32(q, 36);

        // Coerência de `total`/`chunk`: o total tem que estar entre 1 e o teto de chunks,
        // e o `chunk` tem que ser uma posição que cabe no total.
        if (total == 0 || total > FormatoDeCatalogoNoPar.MaximoDeChunks) return ErroDeQuadroDeCatalogo.TamanhoIncoerente;
        if (chunk >= total) return ErroDeQuadroDeCatalogo.TamanhoIncoerente;

        // The body is the rest of q from offset 44. It has at least 1 byte, and at most 16.340
        // because q.Length ≤ 16.384.
        lido = new QuadroDeCatalogoNoPar((TipoDeQuadroDeCatalogo)q[3], new Guid(q.Slice(4, 16), bigEndian: true), new Guid(q.Slice(20, 16), bigEndian: true),
            chunk, total, Cabecalho, q.Length - Cabecalho);
        return ErroDeQuadroDeCatalogo.Nenhum;
    }
}
