namespace LorsaNex.Par;

/// <summary>Os bytes falados no canal único de um par (§2.4), expostos para os testes os fecharem.</summary>
internal static class EnvioParaAparelhos
{
    /// <summary>Tipo das mensagens de oferta (§3.3).</summary>
    public const byte TipoOferta = 9;
    /// <summary>Tipo da decisão que volta (§6.2 — pareada por <c>ofertaId</c>, qualquer ordem).</summary>
    public const byte TipoRespostaDaOferta = 10;

    /// <summary>Tipo do aviso de gravação (§6.4 — só chega depois da cópia em casa, nunca antes).</summary>
    public const byte TipoConfirmacaoDeGravacao = 11;

    /// <summary>Versão do formato das ofertas: 1. Diferente disso recusa-se sem provocar o usuário (§6.3).</summary>
    public const byte Versao = 1;

    /// <summary>Limite de v1: 100&nbsp;MB (§8.4 item 3) — o que passar é recusado como grande demais, não baixa.</summary>
    public const long LimiteBytes = 100_000_000;

    /// <summary>Folga que fica livre depois do arquivo (§8.7): nunca entregar o disco até o último byte.</summary>
    public const long FolgaDeDisco = 64L * 1024 * 1024;

    /// <summary>Nome de arquivo cabe em bytes, com folga generosa para nome longo com acento (§8.11).</summary>
    public const int NomeMaxBytes = 1024;

    /// <summary>Prefixo da chave de uma oferta (§6.1): <c>oferta:&lt;uuid&gt;</c>.</summary>
    public const string PrefixoDaChave = "oferta:";

    /// <summary>A chave única de uma oferta (§6.1).</summary>
    public static string ChaveDaOferta(string ofertaId)
        => PrefixoDaChave + ofertaId.ToLowerInvariant();

    /// <summary>O <c>ofertaId</c> de uma chave dessas, ou <c>null</c> quando a chave não é do envio.</summary>
    public static string? OfertaDaChave(string rowKey)
        => rowKey.StartsWith(PrefixoDaChave, StringComparison.Ordinal) && rowKey.Length > PrefixoDaChave.Length
            ? rowKey[PrefixoDaChave.Length..]
            : null;

    /// <summary>
    /// O corpo da oferta: versão • tamanho 8 B • sha-256 32 B • tam-nome 2 B • nome em UTF-8 (§3.3).
    /// </summary>
    /// <exception cref="ArgumentException">O nome passa do que o formato abriga.</exception>
    public static byte[] CorpoDaOferta(long tamanho, byte[] sha256, string nome)
    {
        if (tamanho < 0) throw new ArgumentOutOfRangeException(nameof(tamanho));
        if (sha256.Length != 32) throw new ArgumentException("sha256 tem 32 bytes");
        var nomeUtf8 = System.Text.Encoding.UTF8.GetBytes(nome);
        // The limit is checked on the UTF-8 bytes, not on characters, because accented letters
        // take more than one byte.
        if (nomeUtf8.Length == 0 || nomeUtf8.Length > NomeMaxBytes)
            throw new ArgumentException("nome fora do limite");
        // The header is 1 + 8 + 32 + 2 = 43 bytes. The sha-256 starts at offset 9, the name length
        // is at 41–42, and the name starts at 43. LerOferta reads these same offsets.
        var saida = new byte[1 + 8 + 32 + 2 + nomeUtf8.Length];
        saida[0] = Versao;
        // Big-endian: the most significant byte goes first. The cast to ulong makes the shift
        // logical, so no sign bits are copied in. Example: a size of 258 ends in 0x01 0x02.
        for (var i = 0; i < 8; i++) saida[1 + i] = (byte)((ulong)tamanho >> (8 * (7 - i)));
        sha256.CopyTo(saida, 9);
        // A two-byte big-endian length, enough for NomeMaxBytes. Example: 300 bytes is written as
        // 0x01 0x2C.
        saida[41] = (byte)(nomeUtf8.Length >> 8);
        saida[42] = (byte)nomeUtf8.Length;
        nomeUtf8.CopyTo(saida, 43);
        return saida;
    }

    /// <summary>Lê a oferta; <c>null</c> na versão desconhecida ou no corpo malformado (nunca derruba).</summary>
    public static Oferta? LerOferta(byte[] corpo)
    {
        if (corpo.Length < 43 || corpo[0] != Versao) return null;
        long tamanho = 0;
        // This rebuilds the big-endian value. A first byte of 0x80 or more gives a negative long,
        // which the next line rejects.
        for (var i = 0; i < 8; i++) tamanho = (tamanho << 8) | corpo[1 + i];
        if (tamanho < 0) return null; // 2^63+ não é tamanho de nada
        var nomeLen = (corpo[41] << 8) | corpo[42];
        // The body must be exactly 43 + name bytes, so leftover bytes make the offer malformed. A
        // length of 0 is refused, matching the empty-name rule in CorpoDaOferta.
        if (nomeLen == 0 || nomeLen > NomeMaxBytes || corpo.Length != 43 + nomeLen) return null;
        // The range copies the 32 sha-256 bytes into a new array, separate from the body.
        return new Oferta(tamanho, corpo[9..41], System.Text.Encoding.UTF8.GetString(corpo, 43, nomeLen));
    }

    /// <summary>A decisão: um byte (§6.2) — quem pede confirma pelo tipo e pela chave.</summary>
    public static byte[] CorpoDaResposta(byte decisao) => [decisao];

    /// <summary>A decisão lida: <c>null</c> para corpo que não tem exatamente um byte.</summary>
    public static byte? LerResposta(byte[] corpo) => corpo.Length == 1 ? corpo[0] : null;

    /// <summary>O aviso de gravação do remetente (§6.4): resultado de 1 B e, na integridade, o sha-256 que bateu.</summary>
    public static byte[] CorpoDaConfirmacao(byte resultado, byte[] sha256)
    {
        if (sha256.Length != 32) throw new ArgumentException("sha256 tem 32 bytes");
        // The result byte plus 32 bytes makes 33, the only length LerConfirmacao accepts.
        return [resultado, .. sha256];
    }

    /// <summary>O aviso lido; <c>null</c> para corpo fora do formato.</summary>
    public static Confirmacao? LerConfirmacao(byte[] corpo)
        => corpo.Length == 33 ? new Confirmacao(corpo[0], corpo[1..]) : null;

    /// <summary>Nome aceitável: não vazio, sem barra nem nulo, não é <c>.</c>/<c>..</c> e cabe no limite.</summary>
    public static bool NomeValido(string nome)
        => !string.IsNullOrWhiteSpace(nome) && nome != "." && nome != ".."
           && nome.IndexOfAny(['/', '\\', '\0']) < 0
           && System.Text.Encoding.UTF8.GetByteCount(nome) <= NomeMaxBytes;

    /// <summary>A oferta: tamanho, sha-256 em 32 bytes e nome (§6.1–§6.3).</summary>
    public sealed record Oferta(long Tamanho, byte[] Sha256, string Nome);

    /// <summary>As decisões: um byte, neutro de transporte (§6.2).</summary>
    public static class Decisao
    {
        /// <summary>
        /// These values go out on the wire; changing a number changes what the other side reads.
        /// </summary>
        public const byte Aceita = 0;
        public const byte JaRecebido = 1;
        public const byte RecebimentoDesligado = 2;
        public const byte SemEspaco = 3;
        public const byte GrandeDemais = 4;
        public const byte NaoAutorizado = 5;
        public const byte Ocupado = 6;
        public const byte NomeInvalido = 7;
        public const byte VersaoNaoSuportada = 8;
        public const byte Conflito = 9;
    }

    /// <summary>O resultado reportado ao remetente (§6.4 — consenso, não confiança).</summary>
    public static class Resultado
    {
        /// <summary>
        /// Wire values as well; keep the numbers stable.
        /// </summary>
        public const byte GravadoIntegro = 0;
        public const byte IntegridadeFalhou = 1;
        public const byte GravacaoFalhou = 2;
        public const byte CanceladoPeloReceptor = 3;
    }

    /// <summary>O aviso de gravação lido: resultado e sha-256 (§6.4).</summary>
    public sealed record Confirmacao(byte Resultado, byte[] Sha256);
}
