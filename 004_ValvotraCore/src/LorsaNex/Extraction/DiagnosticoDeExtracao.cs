/*
 * Collects extraction timing and counts from concurrent callers, but only when the environment
 * variable is exactly "1", and writes them as a plain-text report to the file in Destino.
 * Registrar feeds a per-extractor Contador and a top-ten list of slow files, while ContarTentativa
 * and RegistrarPdfNoOcr update lock-free totals. Publicar limits how often files are written and
 * renders Relatorio from the same static state. Counters are updated with Interlocked, and the
 * slow list and publishing each have their own lock. Destino must be set before Publicar writes
 * anything.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace LorsaNex.Extraction;

/// <summary>
/// Pergunta, antes de qualquer decisao: onde esta indo o tempo de extracao?
/// </summary>
/// <remarks>
/// Conta tempo por extrator, com a contagem de tentativas e os arquivos mais lentos; quantos arquivos
/// entraram na cadeia e quantos nenhum extrator conseguiu ler com texto; quantos PDFs foram entregues
/// ao OCR e quantas paginas no total.
/// </remarks>
internal static class DiagnosticoDeExtracao
{
    /// <summary>
    /// Variavel de ambiente para ligar.
    /// Sem ela ligada, <see cref="Registrar"/> e <see cref="Publicar"/> nao fazem nada.
    /// </summary>
    internal static bool Ligado { get; } =
        Environment.GetEnvironmentVariable("VALVOTRA_DIAG_EXTRACAO") == "1";

    /// <summary>Onde publicar o relatorio.</summary>
    internal static string? Destino { get; set; }

    /// <summary>
    /// Minimum gap between non-forced writes, measured against _ultimaPublicacao.
    /// </summary>
    private static readonly TimeSpan EntrePublicacoes = TimeSpan.FromSeconds(15);
    private const int QuantosLentos = 10;

    /// <summary>
    /// Keyed by the raw extractor name passed to Registrar; Rotulo only changes how it is
    /// displayed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Contador> PorExtrator =
        new(StringComparer.Ordinal);

    private static readonly Lock TravaDosLentos = new();
    /// <summary>
    /// Sorted by Ms in descending order with at most QuantosLentos entries; read and written only
    /// under TravaDosLentos.
    /// </summary>
    private static readonly List<(double Ms, string Caminho, string Extrator)> Lentos = [];

    private static readonly Lock TravaDaPublicacao = new();
    /// <summary>
    /// MinValue makes the first Publicar call always pass the interval check.
    /// </summary>
    private static DateTime _ultimaPublicacao = DateTime.MinValue;

    private static long _tentados;
    private static long _semTextoNenhum;
    private static long _pdfsNoOcr;
    private static long _paginasOcr;
    private static long _maxPaginasNumPdf;

    /// <summary>Chamado uma vez por extrator que de fato foi consultado.</summary>
    internal static void Registrar(string extrator, string caminho, double ms, bool comTexto)
    {
        if (!Ligado) return;
        // If threads race, a spare Contador may be built, but GetOrAdd stores only one, so all
        // threads sum into the same instance.
        PorExtrator.GetOrAdd(extrator, static _ => new Contador()).Somar(ms, comTexto);
        RegistrarLento(ms, caminho, extrator);
    }

    internal static void ContarTentativa(bool algumExtratorAchouTexto)
    {
        if (!Ligado) return;
        Interlocked.Increment(ref _tentados);
        if (!algumExtratorAchouTexto) Interlocked.Increment(ref _semTextoNenhum);
    }

    internal static void RegistrarPdfNoOcr(int paginas)
    {
        if (!Ligado) return;
        Interlocked.Increment(ref _pdfsNoOcr);
        Interlocked.Add(ref _paginasOcr, paginas);
        // This retry loop only ever raises the maximum. For example, the maximum is 5 and this
        // call brings 12 while another thread stores 20: the exchange returns 20, atual becomes
        // 20, 12 > 20 fails, and the larger value stays.
        for (var atual = Interlocked.Read(ref _maxPaginasNumPdf); paginas > atual;)
        {
            var antigo = Interlocked.CompareExchange(ref _maxPaginasNumPdf, paginas, atual);
            if (antigo == atual) break;
            atual = antigo;
        }
    }

    /// <summary>
    /// Com o diagnostico desligado nao roda; quando ligado, no maximo uma vez a cada 15 segundos,
    /// a menos que <paramref name="forcar"/> seja verdadeiro.
    /// </summary>
    internal static void Publicar(bool forcar = false)
    {
        // The pattern copies Destino into a local, so a concurrent reset to null cannot reach the
        // write.
        if (!Ligado || Destino is not { } destino) return;
        lock (TravaDaPublicacao)
        {
            // The timestamp is updated before writing, so a failed write still waits out the
            // interval.
            if (!forcar && DateTime.UtcNow - _ultimaPublicacao < EntrePublicacoes) return;
            _ultimaPublicacao = DateTime.UtcNow;
            try { File.WriteAllText(destino, Relatorio(), Encoding.UTF8); }
            catch (IOException) { /* diagnostico nunca derruba a extracao */ }
            catch (UnauthorizedAccessException) { }
        }
    }

    // ------------------------------------------------------------------

    private sealed class Contador
    {
        private long _tentados;
        private long _comTexto;
        private double _totalMs;
        private double _maiorMs;

        internal long Tentados => Interlocked.Read(ref _tentados);
        internal long ComTexto => Interlocked.Read(ref _comTexto);
        /// <summary>
        /// A compare-exchange of 0 with 0 acts as an atomic read of a double, because
        /// Interlocked.Read only accepts long.
        /// </summary>
        internal double TotalMs => Interlocked.CompareExchange(ref _totalMs, 0, 0);
        internal double MaiorMs => Interlocked.CompareExchange(ref _maiorMs, 0, 0);

        internal void Somar(double ms, bool comTexto)
        {
            Interlocked.Increment(ref _tentados);
            if (comTexto) Interlocked.Increment(ref _comTexto);
            // Adds a double atomically by retrying. If the total was 100 when read, another thread
            // has made it 150, and ms is 30, the first exchange fails and returns 150, and the
            // retry stores 180.
            for (var atual = Interlocked.CompareExchange(ref _totalMs, 0, 0);;)
            {
                var antigo = Interlocked.CompareExchange(ref _totalMs, atual + ms, atual);
                if (antigo.Equals(atual)) break;
                atual = antigo;
            }
            // Same retry shape as the total, but it stops as soon as ms no longer exceeds the
            // stored maximum.
            for (var atual = Interlocked.CompareExchange(ref _maiorMs, 0, 0); ms > atual;)
            {
                var antigo = Interlocked.CompareExchange(ref _maiorMs, ms, atual);
                if (antigo.Equals(atual)) break;
                atual = antigo;
            }
        }
    }

    private static void RegistrarLento(double ms, string caminho, string extrator)
    {
        lock (TravaDosLentos)
        {
            // When the list is full, a time equal to or below the tenth entry is dropped.
            // Otherwise the time is added, the list is re-sorted, and the eleventh entry is cut.
            if (Lentos.Count == QuantosLentos && ms <= Lentos[^1].Ms) return;
            Lentos.Add((ms, caminho, extrator));
            Lentos.Sort((a, b) => b.Ms.CompareTo(a.Ms));
            if (Lentos.Count > QuantosLentos) Lentos.RemoveAt(Lentos.Count - 1);
        }
    }

    private static string Relatorio()
    {
        var sb = new StringBuilder();
        var ci = CultureInfo.InvariantCulture;

        sb.AppendLine("VALVOTRA — DIAGNOSTICO DE EXTRACAO");
        sb.AppendLine($"Gerado em {DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss", ci)}");
        sb.AppendLine();
        sb.AppendLine($"Arquivos que entraram na cadeia .... {Interlocked.Read(ref _tentados)}");
        sb.AppendLine($"Deles, sem texto de ninguem ........ {Interlocked.Read(ref _semTextoNenhum)}");
        sb.AppendLine();

        // Rows are ordered by total milliseconds, so the extractor that costs the most time comes
        // first.
        var linhas = PorExtrator.Select(par => (Rotulo: Rotulo(par.Key), Contador: par.Value))
                                .OrderByDescending(l => l.Contador.TotalMs)
                                .ToArray();

        var totalMs = linhas.Sum(l => l.Contador.TotalMs);

        sb.AppendLine("POR EXTRATOR — ordenado pelo TEMPO TOTAL, que e a pergunta");
        sb.AppendLine();
        sb.AppendLine("  extrator              tentados  com texto      total s    media ms    % tempo");
        sb.AppendLine("  --------------------  --------  ---------  -----------  ----------  ---------");
        foreach (var (rotulo, c) in linhas)
        {
            // Avoids dividing by zero. For example, 4 attempts totalling 1000 ms give a mean of
            // 250.
            var media = c.Tentados == 0 ? 0 : c.TotalMs / c.Tentados;
            // Share of the summed time across all extractors. For example, 3000 of 12000 ms prints
            // 25.0%.
            var porcento = totalMs <= 0 ? 0 : 100.0 * c.TotalMs / totalMs;
            sb.AppendLine(string.Format(ci,
                "  {0,-20}  {1,8}  {2,9}  {3,11:F1}  {4,10:F1}  {5,8:F1}%",
                rotulo, c.Tentados, c.ComTexto, c.TotalMs / 1000d, media, porcento));
        }

        sb.AppendLine();
        sb.AppendLine(string.Format(ci,
            "  TEMPO TOTAL EM EXTRACAO: {0:F1} s", totalMs / 1000d));
        sb.AppendLine("  (soma do tempo de cada thread; com N threads o relogio de parede e menor)");
        sb.AppendLine();

        sb.AppendLine("OCR DE PDF");
        sb.AppendLine();
        sb.AppendLine($"  PDFs entregues ao OCR ............ {Interlocked.Read(ref _pdfsNoOcr)}");
        sb.AppendLine($"  Paginas OCR no total ............. {Interlocked.Read(ref _paginasOcr)}");
        sb.AppendLine($"  Maior PDF, em paginas ............ {Interlocked.Read(ref _maxPaginasNumPdf)}");
        // Looks the entry up by its raw key, not by the "PDF OCR" label.
        if (PorExtrator.TryGetValue("WindowsPdfOcrExtractor", out var ocr))
        {
            sb.AppendLine(string.Format(ci,
                "  PDF de OCR mais lento ............ {0:F1} s", ocr.MaiorMs / 1000d));
        }

        sb.AppendLine();
        sb.AppendLine("OS 10 ARQUIVOS MAIS LENTOS");
        sb.AppendLine();
        // Takes the same lock as RegistrarLento so the list is not changed while it is enumerated.
        lock (TravaDosLentos)
        {
            if (Lentos.Count == 0) sb.AppendLine("  (nenhum ainda)");
            foreach (var (ms, caminho, extrator) in Lentos)
                sb.AppendLine(string.Format(ci,
                    "  {0,9:F1} s  {1,-22}  {2}", ms / 1000d, Rotulo(extrator), caminho));
        }

        return sb.ToString();
    }

    /// <summary>
    /// Names that are not listed are shown exactly as they were registered.
    /// </summary>
    private static string Rotulo(string extrator) => extrator switch
    {
        "PdfTextExtractor"            => "PDF texto",
        "WindowsPdfOcrExtractor"      => "PDF OCR",
        "WindowsImageOcrExtractor"    => "Imagem OCR",
        "DocxTextExtractor"           => "Word",
        "XlsxTextExtractor"           => "Excel",
        "PptxTextExtractor"           => "PowerPoint",
        "OpenDocumentTextExtractor"   => "OpenDocument",
        "HtmlTextExtractor"           => "HTML",
        "PlainTextExtractor"          => "Texto",
        "RtfTextExtractor"            => "RTF",
        _                             => extrator,
    };
}
