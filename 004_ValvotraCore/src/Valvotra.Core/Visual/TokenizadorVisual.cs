/*
 * Turns text into token ids for a SentencePiece-style model in three passes. IdsDoConteudo first
 * cuts out unknown, control and user-defined pieces by exact byte match and hands each gap to
 * Segmentar. Segmentar escapes spaces as U+2581, cuts out user-defined pieces again and passes the
 * remaining runs to Bpe. Bpe merges adjacent UTF-8 characters by piece score and falls back to one
 * byte piece per byte. The constructor builds all lookup tables once and later calls only read
 * them; Ids64 shapes the result into a fixed-length, EOS-terminated, padded array.
 */
using System.Globalization;
using System.Text;

namespace Valvotra.Core.Visual;

public sealed class TokenizadorVisual
{
    /// <summary>
    /// Holds normal pieces only, keyed by UTF-8 bytes; the id is the piece's position in the model.
    /// </summary>
    readonly Dictionary<byte[], int> _idPorBytes;
    /// <summary>
    /// Has the same keys as _idPorBytes, so every merge Bpe makes is found there too.
    /// </summary>
    readonly Dictionary<byte[], float> _scorePorBytes;
    /// <summary>
    /// Indexed by byte value; each entry is the id of the matching &lt;0xNN&gt; piece, and the
    /// constructor guarantees none stays -1.
    /// </summary>
    readonly int[] _idDeByte;
    /// <summary>
    /// Holds unknown, control and user-defined pieces, matched on the raw input bytes.
    /// </summary>
    readonly (byte[] Bytes, int Id)[] _camada1;
    /// <summary>
    /// Holds user-defined pieces only, matched after spaces are escaped.
    /// </summary>
    readonly (byte[] Bytes, int Id)[] _camada2;
    /// <summary>
    /// Distinct piece lengths, longest first, so Casar tries the longest match first.
    /// </summary>
    readonly int[] _comprimentos1;
    readonly int[] _comprimentos2;

    public int IdPad { get; }
    public int IdEos { get; }
    public int IdBos { get; }
    public int IdUnk { get; }

    /// <summary>O "▁" (U+2581) que substitui o espaço, em UTF-8.</summary>
    static ReadOnlySpan<byte> Escape => new byte[] { 0xE2, 0x96, 0x81 };

    public TokenizadorVisual(ModeloSentencePiece m)
    {
        ArgumentNullException.ThrowIfNull(m);

        var idPorBytes = new Dictionary<byte[], int>(300000, ComparadorDeBytes.Instancia);
        var scorePorBytes = new Dictionary<byte[], float>(300000, ComparadorDeBytes.Instancia);
        var idDeByte = new int[256];
        Array.Fill(idDeByte, -1);
        var camada1 = new List<(byte[] Bytes, int Id)>();
        var camada2 = new List<(byte[] Bytes, int Id)>();

        for (int i = 0; i < m.Pecas.Count; i++)
        {
            // A piece's id is its index in the model, not a value stored in the piece.
            var peca = m.Pecas[i];
            var bytes = Encoding.UTF8.GetBytes(peca.Texto);
            switch (peca.Tipo)
            {
                case 1: // normal
                    // When two normal pieces share a text, the first one (lowest id) keeps both
                    // the id and the score.
                    if (idPorBytes.ContainsKey(bytes)) break;
                    idPorBytes[bytes] = i;
                    scorePorBytes[bytes] = peca.Score;
                    break;
                case 6: // <0xNN>
                    // Parses the hex digits between "<0x" and the closing character, so "<0x41>"
                    // gives 65; malformed or out-of-range texts are ignored.
                    if (peca.Texto.Length >= 5
                        && int.TryParse(peca.Texto.AsSpan(3, peca.Texto.Length - 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var valor)
                        && valor >= 0 && valor < 256)
                        idDeByte[valor] = i;
                    break;
                case 2: // desconhecida
                case 3: // controle
                    camada1.Add((bytes, i));
                    break;
                // User-defined pieces go into both layers, so they are split out both before and
                // after spaces are escaped.
                case 4: // definida pelo usuário
                    camada1.Add((bytes, i));
                    camada2.Add((bytes, i));
                    break;
            }
        }

        // Every one of the 256 byte values needs a piece, because the fallback in Bpe indexes this
        // table with any byte.
        if (Array.IndexOf(idDeByte, -1) >= 0)
            throw new ErroDoModeloException("★ ARQUIVO INCOMPATÍVEL: faltou peça <0xNN>");

        _idPorBytes = idPorBytes;
        _scorePorBytes = scorePorBytes;
        _idDeByte = idDeByte;
        // Sorted longest first, then lowest id, so among equal texts Casar returns the lowest id.
        _camada1 = Ordenar(camada1);
        _camada2 = Ordenar(camada2);
        _comprimentos1 = _camada1.Select(t => t.Bytes.Length).Distinct().OrderDescending().ToArray();
        _comprimentos2 = _camada2.Select(t => t.Bytes.Length).Distinct().OrderDescending().ToArray();

        IdPad = m.IdPad;
        IdEos = m.IdEos;
        IdBos = m.IdBos;
        IdUnk = m.IdUnk;
    }

    public static TokenizadorVisual Carregar(string caminhoDoTokenizerModel) =>
        new(ModeloSentencePiece.Carregar(caminhoDoTokenizerModel));

    /// <summary>
    /// Tries each length from longest to shortest and, for each length, scans the table linearly
    /// for an equal byte run at position i; it returns the first hit, or false with zeros when
    /// nothing fits.
    /// </summary>
    static bool Casar(ReadOnlySpan<byte> b, int i, (byte[] Bytes, int Id)[] tabela, int[] comprimentos, out int id, out int consumidos)
    {
        foreach (var comprimento in comprimentos)
        {
            // A length that runs past the end is skipped, not truncated.
            if (i + comprimento > b.Length) continue;
            var trecho = b.Slice(i, comprimento);
            foreach (var (bytes, candidato) in tabela)
            {
                if (bytes.Length == comprimento && trecho.SequenceEqual(bytes))
                {
                    id = candidato;
                    consumidos = comprimento;
                    return true;
                }
            }
        }
        id = 0;
        consumidos = 0;
        return false;
    }

    /// <summary>
    /// Each space byte becomes the three bytes of U+2581 before matching, so "a b" becomes a, E2 96
    /// 81, b.
    /// </summary>
    void Segmentar(ReadOnlySpan<byte> cru, List<int> saida)
    {
        var escapado = new List<byte>(cru.Length + 8);
        foreach (var x in cru)
        {
            if (x == (byte)' ') escapado.AddRange(Escape.ToArray());
            else escapado.Add(x);
        }
        // An empty span adds nothing.
        if (escapado.Count == 0) return;

        var b = escapado.ToArray();
        int inicioTrecho = 0;
        // Sends the unmatched bytes since the last match to Bpe; inicioTrecho moves past each
        // match.
        void DespejarTrecho(int ate)
        {
            if (inicioTrecho < ate)
                Bpe(b.AsSpan(inicioTrecho, ate - inicioTrecho), saida);
        }

        int i = 0;
        while (i < b.Length)
        {
            // At each position a user-defined piece wins over BPE; when nothing matches, the scan
            // advances one byte and that byte stays in the pending span.
            if (Casar(b, i, _camada2, _comprimentos2, out var id, out var consumidos))
            {
                DespejarTrecho(i);
                saida.Add(id);
                i += consumidos;
                inicioTrecho = i;
            }
            else
            {
                i++;
            }
        }
        // Flushes the span left after the last match.
        DespejarTrecho(b.Length);
    }

    /// <summary>
    /// Symbols form a doubly linked list over character boundaries. A merge extends the left symbol
    /// and marks the right one dead, and a heap supplies candidate merges best score first.
    /// </summary>
    void Bpe(ReadOnlySpan<byte> b, List<int> saida)
    {
        var inicio = new List<int>();
        var fim = new List<int>();
        var anterior = new List<int>();
        var proximo = new List<int>();
        var vivo = new List<bool>();

        // Um símbolo por caractere UTF-8.
        for (int i = 0; i < b.Length;)
        {
            byte lider = b[i];
            // Length comes from the UTF-8 lead byte: below 0x80 one byte, below 0xE0 two, below
            // 0xF0 three, otherwise four. A stray continuation byte counts as two, and j is
            // clipped to the span end.
            int tamanho = lider < 0x80 ? 1 : lider < 0xE0 ? 2 : lider < 0xF0 ? 3 : 4;
            int j = Math.Min(i + tamanho, b.Length);
            inicio.Add(i);
            fim.Add(j);
            // Neighbours are linked by index; the first symbol's previous link is -1.
            anterior.Add(inicio.Count - 2);
            proximo.Add(inicio.Count);
            vivo.Add(true);
            i = j;
        }
        if (inicio.Count == 0) return;
        // Closes the last symbol's next link with -1.
        proximo[^1] = -1;

        var buffer = b.ToArray();
        var fila = new Monte();

        // Queues a merge of two adjacent live symbols only when their joined bytes form a normal
        // piece. The entry records the piece's score, the left index and the right symbol's
        // current end.
        void Talvez(int v, int w)
        {
            if (v < 0 || w < 0 || !vivo[v] || !vivo[w]) return;
            var par = buffer[inicio[v]..fim[w]];
            if (_scorePorBytes.TryGetValue(par, out var score))
                fila.Inserir(new Candidato(score, v, fim[w]));
        }

        for (int k = 0; k < inicio.Count - 1; k++)
            Talvez(k, k + 1);

        // Pops the best candidate until the heap is empty.
        while (fila.Retirar(out var candidato))
        {
            int esquerda = candidato.Esquerda;
            // Drops stale entries: the left symbol may have died, or its right neighbour may have
            // changed since queueing, which shows as an end that differs from the recorded one.
            if (!vivo[esquerda]) continue;
            int direita = proximo[esquerda];
            if (direita < 0 || !vivo[direita] || fim[direita] != candidato.Fim) continue;

            // The left symbol absorbs the right one, which is unlinked; only right symbols ever
            // die, so symbol 0 stays alive.
            fim[esquerda] = fim[direita];
            vivo[direita] = false;
            int seguinte = proximo[direita];
            proximo[esquerda] = seguinte;
            if (seguinte >= 0) anterior[seguinte] = esquerda;

            // The merged symbol may now pair with either neighbour, so both pairs are offered
            // again.
            Talvez(anterior[esquerda], esquerda);
            Talvez(esquerda, seguinte);
        }

        // Walks the linked list from symbol 0, which never dies.
        for (int f = 0; f >= 0 && f < inicio.Count; f = proximo[f])
        {
            if (!vivo[f]) continue;
            var peca = buffer[inicio[f]..fim[f]];
            // A merged symbol is always found here, so only a single character outside the
            // vocabulary reaches the fallback.
            if (_idPorBytes.TryGetValue(peca, out var id))
            {
                saida.Add(id);
            }
            else
            {
                // Emits one <0xNN> piece id per byte, so a two-byte character missing from the
                // vocabulary yields two ids.
                foreach (var x in peca)
                    saida.Add(_idDeByte[x]);
            }
        }
    }

    /// <summary>
    /// Returns content ids only, with no BOS or EOS; an empty string yields an empty list.
    /// </summary>
    public IReadOnlyList<int> IdsDoConteudo(string s)
    {
        ArgumentNullException.ThrowIfNull(s);
        var b = Encoding.UTF8.GetBytes(s);
        var saida = new List<int>();
        int inicioTrecho = 0;
        void Despejar(int ate)
        {
            if (inicioTrecho < ate)
                Segmentar(b.AsSpan(inicioTrecho, ate - inicioTrecho), saida);
        }

        int i = 0;
        while (i < b.Length)
        {
            // Unknown, control and user-defined pieces are matched on raw bytes before any space
            // escaping; the gaps between matches go to Segmentar.
            if (Casar(b, i, _camada1, _comprimentos1, out var id, out var consumidos))
            {
                Despejar(i);
                saida.Add(id);
                i += consumidos;
                inicioTrecho = i;
            }
            else
            {
                i++;
            }
        }
        Despejar(b.Length);
        return saida;
    }

    /// <summary>
    /// Keeps at most comprimento-1 content ids, always appends EOS, then pads. With comprimento 5,
    /// ids 10..15 give 10,11,12,13,EOS, and a single id 10 gives 10,EOS,PAD,PAD,PAD.
    /// </summary>
    public long[] Ids64(string s, int comprimento = RegistroDeModelosVisuais.ComprimentoDaEntradaDeTexto)
    {
        // The minimum of 2 leaves room for at least one id before EOS.
        ArgumentOutOfRangeException.ThrowIfLessThan(comprimento, 2);
        var ids = IdsDoConteudo(s);
        var saida = new List<long>(comprimento);
        int n = Math.Min(ids.Count, comprimento - 1);
        for (int i = 0; i < n; i++)
            saida.Add(ids[i]);
        saida.Add(IdEos);
        while (saida.Count < comprimento)
            saida.Add(IdPad);
        return saida.ToArray();
    }

    internal static (byte[] Bytes, int Id)[] Ordenar(List<(byte[] Bytes, int Id)> l) =>
        l.OrderByDescending(t => t.Bytes.Length).ThenBy(t => t.Id).ToArray();

    /// <summary>
    /// Heap entry; Fim is the right symbol's end at queue time and is used to spot stale entries.
    /// </summary>
    readonly record struct Candidato(float Score, int Esquerda, int Fim) : IComparable<Candidato>
    {
        // Maior score primeiro; no empate, o par mais à esquerda.
        public int CompareTo(Candidato o)
        {
            // A score of 1.5 ranks above -2.0; at equal scores, left index 3 ranks above 7, so the
            // leftmost pair merges first.
            if (Score != o.Score) return Score > o.Score ? 1 : -1;
            if (Esquerda < o.Esquerda) return 1;
            if (Esquerda > o.Esquerda) return -1;
            return 0;
        }
    }

    /// <summary>Heap de máximo de candidatos.</summary>
    sealed class Monte
    {
        /// <summary>
        /// List-backed binary heap: the children of i are 2i+1 and 2i+2, and its parent is (i-1)/2.
        /// </summary>
        readonly List<Candidato> _a = new();

        internal void Inserir(Candidato e)
        {
            _a.Add(e);
            int i = _a.Count - 1;
            // Sifts the new entry up while it ranks above its parent.
            while (i > 0)
            {
                int pai = (i - 1) / 2;
                if (_a[pai].CompareTo(_a[i]) >= 0) break;
                (_a[pai], _a[i]) = (_a[i], _a[pai]);
                i = pai;
            }
        }

        internal bool Retirar(out Candidato topo)
        {
            // An empty heap returns false, which ends the merge loop in Bpe.
            if (_a.Count == 0)
            {
                topo = default;
                return false;
            }
            // The last entry moves to the root and sifts down toward the larger child until
            // neither child ranks above it.
            topo = _a[0];
            var ultimo = _a[^1];
            _a.RemoveAt(_a.Count - 1);
            if (_a.Count > 0)
            {
                _a[0] = ultimo;
                int i = 0;
                while (true)
                {
                    int esq = 2 * i + 1;
                    int dir = 2 * i + 2;
                    int maior = i;
                    if (esq < _a.Count && _a[maior].CompareTo(_a[esq]) < 0) maior = esq;
                    if (dir < _a.Count && _a[maior].CompareTo(_a[dir]) < 0) maior = dir;
                    if (maior == i) break;
                    (_a[i], _a[maior]) = (_a[maior], _a[i]);
                    i = maior;
                }
            }
            return true;
        }
    }
}
