using System;
using System.Collections.Generic;
using System.Text;

namespace LorsaNex.Par;

/// <summary>
/// Impressão remota: quem imprime na própria máquina oferece suas impressoras
/// e recebe o arquivo por aqui; quem pede escolhe uma impressora dessa lista.
///
/// Este arquivo só conhece os bytes dos frames.
///
/// Frames de controle (<see cref="TipoControleDeImpressao"/>):
///
///   Cabeçalho:
///     ação: byte
///     versão: byte
///
///   -- Consultar --------------------------------------------------------------
///     ação: byte = 0
///
///   -- Impressoras: o que a outra máquina oferece para imprimir ---------------
///     ação: byte = 1
///     recusa: byte        nenhuma/impressão desligada/não autorizado/versão
///     impressoras: byte
///     cada uma:
///       id: texto
///       nome: texto
///       flags: byte       padrão, cor, frente e verso, estado desconhecido
///
///   -- Imprimir um arquivo local ----------------------------------------------
///     ação: byte = 2
///     origem: byte = 0        local
///     printId: 16 bytes
///     chave: texto
///     tamanho: u64
///     impressora: texto
///     cópias: u16
///     formato: byte
///
///   -- Imprimir um arquivo temporário -----------------------------------------
///     ação: byte = 2
///     origem: byte = 1        temporária
///     printId: 16 bytes
///     ofertaId: 16 bytes
///     sha256: 32 bytes
///     impressora: texto
///     cópias: u16
///     formato: byte
///
///   -- Estado de um trabalho --------------------------------------------------
///     ação: byte = 3
///     printId: 16 bytes
///     estado: byte
///     erro: byte
///     jobId: u32
///     motivo: texto
///
/// Oferta de impressão (<see cref="TipoOfertaDeImpressao"/>):
///     versão: byte = 1
///     printId: 16 bytes
///     tamanho: u64
///     sha256: 32 bytes
///     nome: texto         de 1 a <see cref="MaximoDoNome"/> bytes
///
/// Texto: tamanho em u16 big-endian seguido dos bytes UTF-8. Inteiros em
/// big-endian. Guid na ordem de bytes do RFC 4122.
/// </summary>
internal static class ImpressaoRemota
{
    /// <summary>Pedidos de impressão.</summary>
    public const byte TipoControleDeImpressao = 12;
    /// <summary>Ofertas de impressão.</summary>
    public const byte TipoOfertaDeImpressao = 13;
    public const byte Versao = 1;

    public static class Acao
    {
        public const byte Consultar = 0;
        /// <summary>Lista das impressoras que a outra máquina oferece.</summary>
        public const byte Impressoras = 1;
        public const byte Imprimir = 2;
        /// <summary>Estado de um trabalho de impressão.</summary>
        public const byte Estado = 3;
    }

    public static class Origem
    {
        /// <summary>Arquivo completo no disco desta máquina.</summary>
        public const byte Local = 0;
        /// <summary>Arquivo temporário de uma oferta.</summary>
        public const byte Temporaria = 1;

        public static bool Conhecida(byte o) => o is Local or Temporaria;
    }

    public static class Flag
    {
        /// <summary>A impressora padrão da máquina que vai imprimir.</summary>
        public const byte Padrao = 0b0001;
        public const byte Cor = 0b0010;
        public const byte FrenteEVerso = 0b0100;
        /// <summary>A disponibilidade não é confirmada pela fila.</summary>
        public const byte EstadoDesconhecido = 0b1000;
    }

    public static class Recusa
    {
        public const byte Nenhuma = 0;
        public const byte ImpressaoDesligada = 1;
        public const byte NaoAutorizado = 2;
        /// <summary>Versão do protocolo que este agente não reconhece.</summary>
        public const byte VersaoNaoSuportada = 3;
    }

    public static class Estado
    {
        public const byte Reservado = 0;
        public const byte Recebendo = 1;
        public const byte Processando = 2;
        public const byte Submetendo = 3;
        /// <summary>Ack do spooler: o job foi aceito e entrou na fila.</summary>
        public const byte EntregueAFila = 4;
        public const byte Falhou = 5;
        public const byte Cancelado = 6;
        /// <summary>O resultado final não é conhecido.</summary>
        public const byte Incerto = 7;
        /// <summary>Nomes do registro de impressões: o trabalho já ia para o spooler; a reserva feita.</summary>
        public const byte Executando = Submetendo;
        public const byte Reservada = Reservado;

        /// <summary>
        /// Known states are the contiguous range 0–7. A state added after Incerto needs this bound
        /// moved.
        /// </summary>
        public static bool Conhecido(byte e) => e <= Incerto;
        /// <summary>
        /// States 4 to 7 are terminal; 0 to 3 are still in progress.
        /// </summary>
        public static bool Terminal(byte e) => e is EntregueAFila or Falhou or Cancelado or Incerto;
    }

    public static class Erro
    {
        public const byte Nenhum = 0;
        public const byte ImpressaoDesligada = 1;
        public const byte NaoAutorizado = 2;
        public const byte ImpressoraDesconhecida = 3;
        /// <summary>Existe, mas não está disponibilizada para impressão remota.</summary>
        public const byte ImpressoraNaoDisponibilizada = 4;
        public const byte ArquivoNaoEncontrado = 5;
        /// <summary>A oferta não é deste remetente.</summary>
        public const byte ArquivoDeOutroRemetente = 6;
        public const byte ArquivoAlterado = 7;
        public const byte FormatoNaoSuportado = 8;
        public const byte FalhouAoRenderizar = 9;
        public const byte FalhouAoEnviar = 10;
        public const byte VersaoNaoSuportada = 11;
        public const byte Conflito = 12;
        public const byte CopiasInvalidas = 13;
        public const byte ImpressoraExigeDialogo = 14;
        /// <summary>Máquina ocupada com outra impressão remota; tente de novo depois.</summary>
        public const byte Ocupado = 15;
        public const byte SemReserva = 16;
        public const byte ReservaExpirada = 17;
        public const byte CopiasNaoGarantidas = 18;
        /// <summary>O Valvotra foi encerrado durante o trabalho.</summary>
        public const byte ServicoInterrompido = 19;

        /// <summary>Códigos que esta versão conhece.</summary>
        public static bool Conhecido(byte c) => c <= ServicoInterrompido;
    }

    /// <summary>Formatos de arquivo aceitos para impressão.</summary>
    public static class Formato
    {
        public const byte Pdf = 1;
        public const byte Jpeg = 2;
        public const byte Png = 3;

        public static bool Suportado(byte f) => f is Pdf or Jpeg or Png;
    }

    public const int MaximoDoCorpo = 65536;
    public const int MaximoDeImpressoras = 64;
    public const int MaximoDoTextoDeImpressora = 256;
    public const int MaximoDoMotivo = 200;
    public const int MaximoDoNome = 1024;
    public const ushort CopiasMinimas = 1;
    public const ushort CopiasMaximas = 99;

    /// <summary>Copias dentro do limite que a interface aceita.</summary>
    public static bool CopiasValidas(ushort copias) => copias is >= CopiasMinimas and <= CopiasMaximas;

    // ========== montagem: o que este agente diz ==========

    public static byte[] Consultar() => new[] { Acao.Consultar, Versao };

    public static byte[] Impressoras(byte recusa, IReadOnlyList<ImpressoraOferecida> lista)
    {
        // The count goes out in a single byte. The check runs before the cast, so a list over 64
        // is refused instead of wrapping.
        if (lista.Count > MaximoDeImpressoras) throw new ArgumentException($"no máximo {MaximoDeImpressoras} impressoras", nameof(lista));
        var c = new List<byte> { Acao.Impressoras, Versao, recusa, (byte)lista.Count };
        foreach (var i in lista)
        {
            EscreverTexto(c, i.Id);
            EscreverTexto(c, i.Nome);
            c.Add(i.Flags);
        }
        return c.ToArray();
    }

    /// <summary>Pede a impressão de um arquivo completo no disco.</summary>
    public static byte[] ImprimirLocal(Guid printId, string chave, ulong tamanhoEsperado, string impressora, ushort copias, byte formato)
    {
        // Byte order must match Ler: action, version, origin, then printId at offset 3.
        // TransferIdExigido depends on that offset.
        var c = new List<byte> { Acao.Imprimir, Versao, Origem.Local };
        c.AddRange(EmDezesseis(printId));
        EscreverTexto(c, chave);
        Add64(c, tamanhoEsperado);
        EscreverTexto(c, impressora);
        Add16(c, copias);
        c.Add(formato);
        return c.ToArray();
    }

    /// <summary>Pede a impressão do arquivo temporário de uma oferta.</summary>
    public static byte[] ImprimirTemporaria(Guid printId, Guid ofertaId, ReadOnlySpan<byte> sha256, string impressora, ushort copias, byte formato)
    {
        if (sha256.Length != 32) throw new ArgumentException("sha256 tem 32 bytes", nameof(sha256));
        var c = new List<byte> { Acao.Imprimir, Versao, Origem.Temporaria };
        c.AddRange(EmDezesseis(printId));
        c.AddRange(EmDezesseis(ofertaId));
        c.AddRange(sha256.ToArray());
        EscreverTexto(c, impressora);
        Add16(c, copias);
        c.Add(formato);
        return c.ToArray();
    }

    public static byte[] EstadoDoTrabalho(Guid printId, byte estado, byte erro, uint jobId, string motivo)
    {
        var c = new List<byte> { Acao.Estado, Versao };
        c.AddRange(EmDezesseis(printId));
        c.Add(estado);
        c.Add(erro);
        Add32(c, jobId);
        // Only motivo is cut to fit its limit; every other text goes out at full length.
        EscreverTexto(c, Truncar(motivo, MaximoDoMotivo));
        return c.ToArray();
    }

    /// <summary>Oferta de impressão (tipo de canal 13).</summary>
    public static byte[] OfertaDeImpressao(Guid printId, ulong tamanho, ReadOnlySpan<byte> sha256, string nome)
    {
        if (sha256.Length != 32) throw new ArgumentException("sha256 tem 32 bytes", nameof(sha256));
        var n = Encoding.UTF8.GetBytes(nome);
        // The name must be 1 to 1024 UTF-8 bytes, the same range LerOfertaDeImpressao accepts.
        if (n.Length is > MaximoDoNome or 0) throw new ArgumentException("nome fora do limite", nameof(nome));
        // The offer is 1 + 16 + 8 + 32 + 2 + n = 59 + n bytes, and the reader requires exactly
        // that length.
        var c = new List<byte> { Versao };
        c.AddRange(EmDezesseis(printId));
        Add64(c, tamanho);
        c.AddRange(sha256.ToArray());
        Add16(c, (ushort)n.Length);
        c.AddRange(n);
        return c.ToArray();
    }

    public static OfertaDeImpressaoLida? LerOfertaDeImpressao(ReadOnlySpan<byte> corpo)
    {
        // 59 bytes is the offer without its name. Versions above ours are refused; older ones are
        // read with this layout.
        if (corpo.Length < 1 + 16 + 8 + 32 + 2 || corpo[0] > Versao) return null;
        var id = DeDezesseis(corpo[1..17]);
        ulong tam = 0;
        for (var i = 0; i < 8; i++) tam = (tam << 8) | corpo[17 + i];
        var sha = corpo.Slice(25, 32).ToArray();
        // Offsets: printId at 1–16, tamanho at 17–24, sha256 at 25–56, name length at 57–58, and
        // the name from 59.
        var n = (corpo[57] << 8) | corpo[58];
        // Length must be exact: bytes after the name make the offer invalid, just as a missing
        // byte does.
        if (n is 0 or > MaximoDoNome || corpo.Length != 59 + n) return null;
        var nome = Encoding.UTF8.GetString(corpo.Slice(59, n));
        return new OfertaDeImpressaoLida(id, tam, sha, nome);
    }

    /// <summary>Identificador do trabalho que um frame de impressão carrega, se houver.</summary>
    public static Guid? TransferIdExigido(byte tipo, ReadOnlySpan<byte> corpo)
    {
        // An offer body starts with a version byte, so its printId sits at 1–16.
        if (tipo == TipoOfertaDeImpressao)
            return corpo.Length < 17 ? null : DeDezesseis(corpo[1..17]);
        if (tipo != TipoControleDeImpressao || corpo.Length < 2)
            return null;
        // Offset of printId per action. Imprimir has action, version and origin before it (3);
        // Estado has only action and version (2). Other actions carry no id, and -1 yields null.
        int deslocamento = corpo[0] switch
        {
            Acao.Imprimir => 3,
            Acao.Estado => 2,
            _ => -1,
        };
        return deslocamento > 0 && corpo.Length >= deslocamento + 16
            ? DeDezesseis(corpo.Slice(deslocamento, 16))
            : null;
    }

    // ========== leitura de frames do par ==========

    /// <returns>
    /// Nulo se o corpo está fora do formato ou o remetente usa uma versão que não conhecemos.
    /// </returns>
    public static ControleDeImpressao? Ler(ReadOnlySpan<byte> corpo)
    {
        if (corpo.Length < 2 || corpo.Length > MaximoDoCorpo) return null;
        var acao = corpo[0];
        var versao = corpo[1];
        // Only newer versions are refused; older versions and this one are parsed with the same
        // layout.
        if (versao > Versao) return null;
        var i = 2;
        switch (acao)
        {
            case Acao.Consultar:
                return new ControleDeImpressao(Acao.Consultar, versao);
            case Acao.Impressoras:
            {
                // Impressoras needs at least recusa and the count after the 2-byte header.
                if (corpo.Length < 4) return null;
                var recusa = corpo[i++];
                var n = corpo[i++];
                // A count above 64 is refused even when the body could hold it, matching what
                // Impressoras writes.
                if (n > MaximoDeImpressoras) return null;
                var lista = new List<ImpressoraOferecida>(n);
                for (var k = 0; k < n; k++)
                {
                    var id = LerTexto(corpo, ref i);
                    if (id is null) return null;
                    var nome = LerTexto(corpo, ref i);
                    if (nome is null) return null;
                    // Each entry ends with a flags byte. It needs its own bounds check because
                    // LerTexto only covers the texts.
                    if (i >= corpo.Length) return null;
                    var flags = corpo[i++];
                    lista.Add(new(id, nome, flags));
                }
                return new ControleDeImpressao(Acao.Impressoras, versao) { Recusa = recusa, Lista = lista };
            }
            case Acao.Imprimir:
            {
                if (i >= corpo.Length) return null;
                var origem = corpo[i++];
                if (!Origem.Conhecida(origem)) return null;
                if (i + 16 > corpo.Length) return null;
                var printId = DeDezesseis(corpo[i..(i + 16)]);
                i += 16;
                var ped = new ControleDeImpressao(Acao.Imprimir, versao) { Origem = origem, PrintId = printId };
                if (origem == Origem.Local)
                {
                    var chave = LerTexto(corpo, ref i);
                    if (chave is null) return null;
                    if (i + 8 > corpo.Length) return null;
                    ulong tam = 0;
                    for (var k = 0; k < 8; k++) tam = (tam << 8) | corpo[i + k];
                    i += 8;
                    ped = ped with { Chave = chave, TamanhoEsperado = tam };
                }
                else
                {
                    // For a temporary origin, the 16-byte ofertaId and the 32-byte sha256 are
                    // checked together.
                    if (i + 16 + 32 > corpo.Length) return null;
                    var transfer = DeDezesseis(corpo[i..(i + 16)]);
                    i += 16;
                    var sha = corpo[i..(i + 32)].ToArray();
                    i += 32;
                    ped = ped with { OfertaId = transfer, Sha256 = sha };
                }
                var impressora = LerTexto(corpo, ref i);
                if (impressora is null) return null;
                // These 3 bytes are 2 for copias and 1 for formato. Bytes after formato are
                // ignored, and neither copias nor formato is range-checked here.
                if (i + 3 > corpo.Length) return null;
                var copias = (ushort)((corpo[i] << 8) | corpo[i + 1]);
                i += 2;
                return ped with { Impressora = impressora, Copias = copias, Formato = corpo[i] };
            }
            case Acao.Estado:
            {
                // 24 = action + version + printId + estado + erro + jobId. The length prefix of
                // motivo is checked by LerTexto.
                if (corpo.Length < 2 + 16 + 2 + 4) return null;
                var printId = DeDezesseis(corpo[i..(i + 16)]);
                i += 16;
                var estado = corpo[i++];
                var erro = corpo[i++];
                var jobId = ((uint)corpo[i] << 24) | ((uint)corpo[i + 1] << 16) | ((uint)corpo[i + 2] << 8) | corpo[i + 3];
                i += 4;
                var motivo = LerTexto(corpo, ref i);
                if (motivo is null) return null;
                // estado and erro go through as read, not checked against Estado.Conhecido or
                // Erro.Conhecido.
                return new ControleDeImpressao(Acao.Estado, versao) { PrintId = printId, Estado = estado, Erro = erro, JobId = jobId, Motivo = motivo };
            }
            default:
                return null;
        }
    }

    // ========== texto e uuid do fio ==========

    private static void EscreverTexto(List<byte> destino, string s)
    {
        var b = Encoding.UTF8.GetBytes(s);
        // The length prefix is two bytes big endian, so "abc" becomes 00 03 61 62 63.
        destino.Add((byte)(b.Length >> 8));
        destino.Add((byte)b.Length);
        destino.AddRange(b);
    }

    private static string? LerTexto(ReadOnlySpan<byte> corpo, ref int i)
    {
        // On success i ends just past the text. On failure every caller here returns null, so the
        // advanced i is never used.
        if (i + 2 > corpo.Length) return null;
        var n = (corpo[i] << 8) | corpo[i + 1];
        i += 2;
        if (i + n > corpo.Length) return null;
        // Invalid UTF-8 is not rejected; Encoding.UTF8 substitutes U+FFFD for bad sequences.
        var s = Encoding.UTF8.GetString(corpo.Slice(i, n));
        i += n;
        return s;
    }

    /// <summary>Corta o texto para caber em no máximo tantos bytes UTF-8.</summary>
    private static string Truncar(string s, int maximoEmBytes)
    {
        var b = Encoding.UTF8.GetBytes(s);
        if (b.Length <= maximoEmBytes) return s;
        // sem cortar no meio de um caractere
        var n = maximoEmBytes;
        while (n > 0 && (b[n] & 0xC0) == 0x80) n--;
        return Encoding.UTF8.GetString(b, 0, n);
    }

    // GUID na ordem de bytes do RFC 4122 (campos iniciais em big-endian),
    // e o caminho de volta.
    internal static byte[] EmDezesseis(Guid id)
    {
        // ToByteArray writes the first three fields little endian, and reversing them gives RFC
        // 4122 order. Guid 00112233-4455-6677-8899-aabbccddeeff becomes 00 11 22 33 44 55 66 77 88
        // 99 aa … ff.
        var red = id.ToByteArray();
        return [red[3], red[2], red[1], red[0], red[5], red[4], red[7], red[6],
                red[8], red[9], red[10], red[11], red[12], red[13], red[14], red[15]];
    }

    internal static Guid DeDezesseis(ReadOnlySpan<byte> b)
    {
        Span<byte> red = stackalloc byte[16];
        // Exact inverse of EmDezesseis; b must hold at least 16 bytes.
        red[0] = b[3]; red[1] = b[2]; red[2] = b[1]; red[3] = b[0];
        red[4] = b[5]; red[5] = b[4]; red[6] = b[7]; red[7] = b[6];
        red[8] = b[8]; red[9] = b[9]; red[10] = b[10]; red[11] = b[11];
        red[12] = b[12]; red[13] = b[13]; red[14] = b[14]; red[15] = b[15];
        return new Guid(red);
    }

    // inteiros u64/u32/u16 em big-endian
    private static void Add16(List<byte> b, ushort v) { b.Add((byte)(v >> 8)); b.Add((byte)v); }
    private static void Add64(List<byte> b, ulong v)
    {
        for (var i = 56; i >= 0; i -= 8) b.Add((byte)(v >> i));
    }
    private static void Add32(List<byte> b, uint v)
    {
        for (var i = 24; i >= 0; i -= 8) b.Add((byte)(v >> i));
    }
}

/// <summary>Uma impressora que a outra máquina oferece.</summary>
internal sealed record ImpressoraOferecida(string Id, string Nome, byte Flags)
{
    /// <summary>A impressora padrão da máquina que a oferece.</summary>
    public bool EhPadrao => (Flags & ImpressaoRemota.Flag.Padrao) != 0;
}

/// <summary>Oferta de impressão como foi lida do fio.</summary>
internal sealed record OfertaDeImpressaoLida(
    Guid PrintId,
    ulong Tamanho,
    byte[] Sha256,
    string Nome
);
