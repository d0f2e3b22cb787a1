using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Valvotra.Core.Visual;

/// <summary>
/// A ordem em que a busca visual entrega os seus acertos: similaridade decrescente, com empate
/// desfeito pelo RowKey em ordem ordinal; e a paginação por cursor sobre essa ordem.
/// </summary>
public static class OrdemVisual
{
    /// <summary>O tamanho padrão de uma página de acertos.</summary>
    public const int Lote = 20;

    public static int Comparar(AcertoVisual a, AcertoVisual b)
    {
        // The arguments are swapped so that similarity sorts in descending order.
        int c = b.Similaridade.CompareTo(a.Similaridade);
        // The RowKey tie-break makes the order total when keys are unique, which the cursor
        // depends on.
        return c != 0 ? c : string.CompareOrdinal(a.RowKey, b.RowKey);
    }

    /// <summary>
    /// O índice, na ordem de Comparar, do primeiro acerto que vem depois do cursor fornecido.
    /// <c>null</c> recomeça do topo.
    /// </summary>
    public static int Inicio(IReadOnlyList<AcertoVisual> ordem, Cursor apos)
    {
        if (apos is null)
            return 0;
        int esq = 0, dir = ordem.Count;
        while (esq < dir)
        {
            // The sum is taken in unsigned arithmetic and halved with an unsigned shift, so large
            // indices cannot overflow.
            int meio = (int)(((uint)esq + (uint)dir) >>> 1);
            // Binary search for the first element after the cursor; ordem must already be sorted
            // by Comparar. The cursor need not be an element of the list.
            if (apos.Antecede(ordem[meio])) dir = meio;
            else esq = meio + 1;
        }
        return esq;
    }

    /// <summary>
    /// A página de acertos que vêm depois do cursor, na ordem, o cursor da próxima página e se
    /// ainda há acertos depois dela.
    /// <para><paramref name="aceitar"/>: o filtro dos acertos que podem aparecer; a página segue
    /// percorrendo a ordem até encher ou acabar.</para>
    /// </summary>
    public static (IReadOnlyList<AcertoVisual> Pagina, Cursor Proximo, bool Tem) Pagina(
        IReadOnlyList<AcertoVisual> ordem, Cursor apos, int tamanho = Lote, Func<AcertoVisual, bool> aceitar = null)
    {
        int i = Inicio(ordem, apos);
        var ultimo = apos;
        // When the cursor is past the end, the capacity is 0.
        var lote = new List<AcertoVisual>(Math.Min(tamanho, ordem.Count - i));
        while (lote.Count < tamanho && i < ordem.Count)
        {
            // Examina só o que falta para fechar a página, não a página inteira de uma vez.
            int fim = Math.Min(ordem.Count, i + (tamanho - lote.Count));
            for (int j = i; j < fim; j++)
                if (aceitar == null || aceitar(ordem[j]))
                    lote.Add(ordem[j]);
            // The cursor is the last entry examined, not the last accepted, so rejected entries
            // are not examined again. Example: size 20 with 5 rejected in the first pass; the
            // second pass examines only 5 more.
            ultimo = Cursor.De(ordem[fim - 1]);
            i = fim;
        }
        // Tem means unexamined entries remain, not that any of them passes the filter.
        return (lote, ultimo, i < ordem.Count);
    }

    /// <summary>
    /// O ponto na ordem: a similaridade exata e o RowKey do último acerto examinado.
    /// </summary>
    public sealed record Cursor(double Similaridade, string RowKey)
    {
        public static Cursor De(AcertoVisual a) => new(a.Similaridade, a.RowKey);

        /// <summary>
        /// A forma textual do cursor: os bits da similaridade em hexadecimal, ':' e o RowKey.
        /// </summary>
        public string Fio => BitConverter.DoubleToInt64Bits(Similaridade)
            .ToString("x", CultureInfo.InvariantCulture) + ":" + RowKey;

        public static Cursor DoFio(string fio)
        {
            if (fio is null) return null;
            // Only the first ':' splits, so the RowKey may itself contain ':' (as in
            // "raiz::caminho").
            int corte = fio.IndexOf(':', StringComparison.Ordinal);
            // An empty or non-hex prefix yields null, which Inicio treats as a restart from the
            // top.
            if (corte <= 0 || !long.TryParse(fio.AsSpan(0, corte),
                    NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long bits))
                return null;
            return new Cursor(BitConverter.Int64BitsToDouble(bits), fio[(corte + 1)..]);
        }

        /// <summary>
        /// <c>true</c> quando o acerto vem depois deste cursor na ordem de Comparar.
        /// </summary>
        public bool Antecede(AcertoVisual a)
            => Similaridade == a.Similaridade
                ? string.CompareOrdinal(a.RowKey, RowKey) > 0
                : a.Similaridade < Similaridade;
    }

    /// <summary>
    /// As ordens já calculadas, guardadas por chave com validade e um teto de entradas; a mais
    /// recente fica na frente e as excedentes saem.
    /// </summary>
    public sealed class Guardadas
    {
        private readonly TimeSpan _validade;
        private readonly int _maximo;
        private readonly Func<DateTime> _agora;
        private readonly object _trava = new();
        private readonly List<(string Chave, DateTime Em, IReadOnlyList<AcertoVisual> Ordem, string Id)> _entradas = new();

        public Guardadas(TimeSpan? validade = null, int maximo = 4, Func<DateTime> agora = null)
        {
            _validade = validade ?? TimeSpan.FromMinutes(10);
            _maximo = maximo;
            // Injetar o relógio permite testar a validade sem esperar o relógio de parede.
            _agora = agora ?? (() => DateTime.UtcNow);
        }

        public IReadOnlyList<AcertoVisual> Guardada(string chave)
            => GuardadaComId(chave)?.Ordem;

        /// <summary>
        /// A ordem guardada e o Id com que foi guardada, ou <c>null</c> se não houver ou tiver
        /// vencido.
        /// </summary>
        public (IReadOnlyList<AcertoVisual> Ordem, string Id)? GuardadaComId(string chave)
        {
            lock (_trava)
            {
                var agora = _agora();
                // Expired entries are purged on every read, under the lock.
                _entradas.RemoveAll(e => agora - e.Em > _validade);
                foreach (var e in _entradas)
                    if (e.Chave == chave)
                        return (e.Ordem, e.Id);
                return null;
            }
        }

        public void Guardar(string chave, IReadOnlyList<AcertoVisual> ordem, string id = null)
        {
            lock (_trava)
            {
                _entradas.RemoveAll(e => e.Chave == chave); // o que foi guardado vence o que era
                // The newest entry goes to the front, so RemoveRange drops the oldest ones beyond
                // _maximo.
                _entradas.Insert(0, (chave, _agora(), ordem, id));
                if (_entradas.Count > _maximo)
                    _entradas.RemoveRange(_maximo, _entradas.Count - _maximo);
            }
        }

        public static string Chave(string consulta, IReadOnlyCollection<string> pastas)
            => pastas is null
                ? consulta
                // Ordinal, para que as mesmas pastas em outra ordem deem a mesma chave.
                : $"{consulta}\0{string.Join("\x01", pastas.OrderBy(p => p, StringComparer.Ordinal))}";
    }
}
