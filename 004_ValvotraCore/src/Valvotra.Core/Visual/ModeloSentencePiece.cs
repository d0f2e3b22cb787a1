/*
 * Parses a SentencePiece tokenizer.model protobuf from raw bytes, collecting the vocabulary pieces
 * and a few trainer and normalizer settings, then refuses any file whose configuration differs
 * from the expected one. LeitorProto is a forward cursor over one shared byte span. Ler walks the
 * top-level tags, and for each length-delimited submessage it opens a second reader at the
 * submessage start, bounded by its end index. Unrecognised fields are skipped by wire type.
 * Truncation, overlong varints and unsupported wire types raise ErroDoModeloException. Conferir
 * then checks the parsed values, so Ler and Carregar return a model only when every check passes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Valvotra.Core.Visual;

/// <summary>
/// Uma peça do vocabulário: texto, score e tipo, como vêm do arquivo. Sem tipo no arquivo, vale 1.
/// </summary>
public readonly record struct Peca(string Texto, float Score, int Tipo) { }

/// <summary>
/// Leitor de protobuf mínimo: os únicos jeitos de falhar são o real (arquivo truncado ou longo
/// demais); campo de tipo inesperado não é falha, é o que o pulo trata.
/// </summary>
internal ref struct LeitorProto
{
    private readonly ReadOnlySpan<byte> _b;
    private int _i;

    /// <summary>
    /// The optional start index lets a submessage reader share the whole buffer, because Bytes
    /// hands back absolute positions within it.
    /// </summary>
    internal LeitorProto(ReadOnlySpan<byte> dados, int inicio = 0) { _b = dados; _i = inicio; }

    internal readonly int Posicao => _i;
    /// <summary>
    /// The limit is the end of the current submessage, not of the buffer, so a nested reader stops
    /// at its own field's boundary.
    /// </summary>
    internal readonly bool Fim(int limite) => _i >= limite;
    internal readonly int Total => _b.Length;

    /// <summary>Varint de no máximo 10 bytes, o teto de proto para int64/uint64.</summary>
    internal ulong Varint()
    {
        // Each byte adds 7 low bits, least significant group first. For example, 0x96 0x01 gives
        // 0x16 | (1 << 7) = 150.
        ulong valor = 0;
        int desloc = 0;
        do
        {
            if (_i >= _b.Length)
                throw new ErroDoModeloException("arquivo truncado ao ler varint");
            byte b = _b[_i++];
            valor |= (ulong)(b & 0x7F) << desloc;
            if ((b & 0x80) == 0)
                return valor;
            desloc += 7;
        } while (desloc < 64);
        throw new ErroDoModeloException("varint longo demais");
    }

    internal uint Fixo32()
    {
        if (_i + 4 > _b.Length)
            throw new ErroDoModeloException("arquivo truncado ao ler fixed32");
        // Little-endian: the bytes 01 00 00 00 give 1.
        uint v = (uint)(_b[_i] | _b[_i + 1] << 8 | _b[_i + 2] << 16 | _b[_i + 3] << 24);
        _i += 4;
        return v;
    }

    /// <summary>(início, fim exclusivo) do campo LEN.</summary>
    internal (int, int) Bytes()
    {
        int tam = (int)Varint();
        // A length that turns negative in the int cast is rejected, as is any length that would
        // run past the buffer end.
        if (tam < 0 || _i + tam > _b.Length)
            throw new ErroDoModeloException($"arquivo truncado ao ler campo de {tam} bytes");
        int ini = _i;
        _i += tam;
        // Indices are returned instead of a slice so the caller can start a nested LeitorProto on
        // the same data at ini.
        return (ini, ini + tam);
    }

    internal string Texto()
    {
        var (ini, fim) = Bytes();
        return Encoding.UTF8.GetString(_b[ini..fim]);
    }

    /// <summary>
    /// Only wire types 0, 1, 2 and 5 can be skipped. Groups (3, 4) and values 6 and 7 throw. The
    /// field number serves only the message.
    /// </summary>
    internal void Pular(int tipo, int campo)
    {
        switch (tipo)
        {
            case 0: Varint(); return;
            case 1:
                if (_i + 8 > _b.Length) throw new ErroDoModeloException("truncado ao ler fixed64");
                _i += 8; return;
            case 2: Bytes(); return;
            case 5: Fixo32(); return;
            default:
                throw new ErroDoModeloException($"campo {campo} com wire type {tipo} inesperado");
        }
    }
}

/// <summary>
/// O tokenizer.model do SentencePiece, lido por um parser próprio: as peças, o TrainerSpec e o
/// NormalizerSpec. Ao carregar, a configuração é conferida contra a esperada.
/// </summary>
public sealed class ModeloSentencePiece
{
    public IReadOnlyList<Peca> Pecas { get; }
    public int TipoDeModelo { get; }
    public int VocabDeclarado { get; }
    public bool ByteFallback { get; }
    public int IdUnk { get; }
    public int IdBos { get; }
    public int IdEos { get; }
    public int IdPad { get; }
    public int ComprimentoMaximoDePeca { get; }
    public string NomeNormalizador { get; }
    public bool PrefixoFicticio { get; }
    public bool RemoverEspacosExtras { get; }
    public bool EscaparEspacos { get; }

    /// <summary>
    /// Private, so instances come only from Ler, which runs Conferir before returning one.
    /// </summary>
    private ModeloSentencePiece(List<Peca> pecas, int tipoDeModelo, int vocab, bool byteFallback,
        int unk, int bos, int eos, int pad, int maxPeca,
        string nomeNorm, bool dummy, bool extras, bool escapar)
    {
        Pecas = pecas;
        TipoDeModelo = tipoDeModelo;
        VocabDeclarado = vocab;
        ByteFallback = byteFallback;
        IdUnk = unk; IdBos = bos; IdEos = eos; IdPad = pad;
        ComprimentoMaximoDePeca = maxPeca;
        NomeNormalizador = nomeNorm;
        PrefixoFicticio = dummy;
        RemoverEspacosExtras = extras;
        EscaparEspacos = escapar;
    }

    public static ModeloSentencePiece Carregar(string caminho)
    {
        // A null or empty path throws ArgumentException before any file access.
        ArgumentException.ThrowIfNullOrEmpty(caminho);
        return Ler(File.ReadAllBytes(caminho));
    }

    public static ModeloSentencePiece Ler(ReadOnlySpan<byte> dados)
    {
        var l = new LeitorProto(dados);
        // The capacity matches the piece count that Conferir demands.
        var pecas = new List<Peca>(256_000);
        // These defaults apply when a field is absent. Several differ from what Conferir expects
        // (ids 0/1/2/-1 against 3/2/1/0, model type 1 against 2), so a compatible file must set
        // them explicitly.
        int tipoDeModelo = 1, vocab = 8000, maxPeca = 16;
        bool byteFallback = false;
        int unk = 0, bos = 1, eos = 2, pad = -1;
        string nomeNorm = "nmt_nfkc";
        // O padrão do protobuf do SentencePiece é True nos três: ausência é default, não False.
        bool dummy = true, extras = true, escapar = true;
        int total = l.Total;

        while (l.Posicao < total)
        {
            // The tag packs the field number above three wire-type bits. For example, 0x0A is
            // field 1 with type 2, and 0x12 is field 2 with type 2.
            int etiqueta = (int)l.Varint();
            int campo = etiqueta >> 3, tipo = etiqueta & 7;

            if (campo == 1 && tipo == 2) // pieces
            {
                var (ini, fim) = l.Bytes();
                var p = new LeitorProto(dados, ini);
                // A piece missing any subfield keeps its text "", score 0 and type 1.
                string texto = ""; float score = 0f; int tipoPeca = 1;
                while (!p.Fim(fim))
                {
                    int etq = (int)p.Varint();
                    int cp = etq >> 3, ct = etq & 7;
                    if (cp == 1 && ct == 2) texto = p.Texto();
                    else if (cp == 2 && ct == 5) score = BitConverter.UInt32BitsToSingle(p.Fixo32());
                    else if (cp == 3 && ct == 0) tipoPeca = (int)p.Varint();
                    else p.Pular(ct, cp);
                }
                // Pieces are appended in file order, and Conferir depends on that order when it
                // checks the first four entries.
                pecas.Add(new Peca(texto, score, tipoPeca));
            }
            else if (campo == 2 && tipo == 2) // trainer_spec
            {
                var (ini, fim) = l.Bytes();
                var t = new LeitorProto(dados, ini);
                while (!t.Fim(fim))
                {
                    int etq = (int)t.Varint();
                    int cp = etq >> 3, ct = etq & 7;
                    // Matching on both field and wire type means a known field encoded with
                    // another wire type is skipped rather than misread.
                    switch (cp, ct)
                    {
                        case (3, 0): tipoDeModelo = (int)t.Varint(); break;
                        case (4, 0): vocab = (int)t.Varint(); break;
                        case (20, 0): maxPeca = (int)t.Varint(); break;
                        case (35, 0): byteFallback = t.Varint() != 0; break;
                        case (40, 0): unk = (int)t.Varint(); break;
                        case (41, 0): bos = (int)t.Varint(); break;
                        case (42, 0): eos = (int)t.Varint(); break;
                        case (43, 0): pad = (int)t.Varint(); break;
                        default: t.Pular(ct, cp); break;
                    }
                }
            }
            else if (campo == 3 && tipo == 2) // normalizer_spec
            {
                var (ini, fim) = l.Bytes();
                var n = new LeitorProto(dados, ini);
                while (!n.Fim(fim))
                {
                    int etq = (int)n.Varint();
                    int cp = etq >> 3, ct = etq & 7;
                    switch (cp, ct)
                    {
                        case (1, 2): nomeNorm = n.Texto(); break;
                        case (3, 0): dummy = n.Varint() != 0; break;
                        case (4, 0): extras = n.Varint() != 0; break;
                        case (5, 0): escapar = n.Varint() != 0; break;
                        default: n.Pular(ct, cp); break;
                    }
                }
            }
            else
            {
                // Any other top-level field is skipped whole, so unknown parts of the file do not
                // stop parsing.
                l.Pular(tipo, campo);
            }
        }
        var modelo = new ModeloSentencePiece(pecas, tipoDeModelo, vocab, byteFallback,
            unk, bos, eos, pad, maxPeca, nomeNorm, dummy, extras, escapar);
        // Validation happens here, so any mismatch throws instead of returning a partly usable
        // model.
        modelo.Conferir();
        return modelo;
    }

    /// <summary>Chegou diferente do esperado, para.</summary>
    public void Conferir()
    {
        // Checks run in order, and only the first failing one is reported.
        if (TipoDeModelo != 2) // BPE
            throw new ErroDoModeloException(
                $"★ ARQUIVO INCOMPATÍVEL: model_type={TipoDeModelo}, esperado 2 (BPE)");
        // Both the parsed piece count and the declared vocabulary size must equal 256000.
        if (Pecas.Count != 256_000 || VocabDeclarado != 256_000)
            throw new ErroDoModeloException(
                $"★ ARQUIVO INCOMPATÍVEL: vocabulário {Pecas.Count}/{VocabDeclarado}, esperado 256000");
        if (!ByteFallback)
            throw new ErroDoModeloException("★ ARQUIVO INCOMPATÍVEL: byte_fallback desligado");
        // The special ids must be exactly pad 0, eos 1, bos 2 and unk 3.
        if (IdPad != 0 || IdEos != 1 || IdBos != 2 || IdUnk != 3)
            throw new ErroDoModeloException(
                $"★ ARQUIVO INCOMPATÍVEL: ids especiais {IdPad}/{IdEos}/{IdBos}/{IdUnk}, esperado 0/1/2/3");
        if (!string.Equals(NomeNormalizador, "identity", StringComparison.Ordinal))
            throw new ErroDoModeloException(
                $"★ ARQUIVO INCOMPATÍVEL: normalizador '{NomeNormalizador}', esperado 'identity'");
        // The expected whitespace handling is escaping on, with no dummy prefix and no collapsing
        // of extra spaces.
        if (!EscaparEspacos || PrefixoFicticio || RemoverEspacosExtras)
            throw new ErroDoModeloException(
                $"★ ARQUIVO INCOMPATÍVEL: escape_whitespaces={EscaparEspacos} " +
                $"add_dummy_prefix={PrefixoFicticio} remove_extra_whitespaces={RemoverEspacosExtras}, " +
                "esperado true/false/false");
        // Indexing the first four pieces cannot go out of range here, because the count check
        // above already guaranteed 256000 entries.
        if (Pecas[0].Texto != "<pad>" || Pecas[1].Texto != "<eos>" ||
            Pecas[2].Texto != "<bos>" || Pecas[3].Texto != "<unk>")
            throw new ErroDoModeloException("★ ARQUIVO INCOMPATÍVEL: as quatro primeiras peças não são <pad> <eos> <bos> <unk>");
        const int PecaBYTE = 6;
        // Pieces with type 6 are counted as byte pieces, and exactly 256 must be present.
        int bytes = Pecas.Count(p => p.Tipo == PecaBYTE);
        if (bytes != 256)
            throw new ErroDoModeloException(
                $"★ ARQUIVO INCOMPATÍVEL: {bytes} peças BYTE, esperado 256");
    }
}
