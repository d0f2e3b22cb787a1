namespace LorsaNex.Explorar;

/// <summary>
/// As famílias de arquivo do filtro de tipo do Explorar — a família grossa por baixo da extensão
/// exata. A tabela abaixo é a fonte única da lista de extensões.
/// </summary>
internal static class FamiliaExplorar
{
    internal const string Foto = "foto";
    internal const string Pdf = "pdf";
    internal const string Documento = "documento";
    internal const string Planilha = "planilha";
    internal const string Apresentacao = "apresentacao";
    internal const string Video = "video";
    internal const string Audio = "audio";
    internal const string Compactado = "compactado";
    internal const string Texto = "texto";

    /// <summary>
    /// A família que sobra quando a extensão não bate em nenhuma daquela lista — um .exe, um
    /// .dwg, um .psd, etc.
    /// </summary>
    internal const string Outro = "outro";

    /// <summary>
    /// Cada família com as suas extensões, na ordem em que aparece no filtro — a mesma ordem do
    /// <see cref="Todas"/> sem o "outro".
    /// </summary>
    internal static readonly IReadOnlyList<(string Familia, string[] Extensoes)> Tabela =
    [
        (Foto, ["jpg", "jpeg", "png", "heic", "heif", "gif", "tiff", "tif", "bmp", "webp"]),
        (Pdf, ["pdf"]),
        (Documento, ["doc", "docx", "docm", "rtf", "pages", "odt"]),
        (Planilha, ["xls", "xlsx", "xlsm", "csv", "ods", "numbers"]),
        (Apresentacao, ["ppt", "pptx", "pptm", "key", "odp"]),
        (Video, ["mp4", "mov", "m4v", "avi", "mkv", "3gp"]),
        (Audio, ["mp3", "m4a", "wav", "aac", "flac", "aiff"]),
        (Compactado, ["zip", "rar", "7z", "tar", "gz", "tgz", "bz2", "xz"]),
        (Texto, ["txt", "md", "html", "htm", "json", "xml", "log"]),
    ];

    /// <summary>Todas as famílias conhecidas (as tabeladas + "outro").</summary>
    internal static readonly IReadOnlyList<string> Todas =
        Tabela.Select(t => t.Familia).Concat([Outro]).ToList();

    /// <summary>Se a família é uma das conhecidas.</summary>
    internal static bool Conhecida(string familia) => familia is not null && Todas.Contains(familia, StringComparer.Ordinal);

    /// <summary>A extensão de um título: o que vem depois do último ponto do último trecho do caminho.</summary>
    /// <remarks>Vazio se o título não tem extensão (sem ponto, ou termina em ponto).</remarks>
    internal static string ExtensaoDe(string titulo)
    {
        var nome = titulo.Contains('/') ? titulo[(titulo.LastIndexOf('/') + 1)..] : titulo;
        var ponto = nome.LastIndexOf('.');
        return ponto < 0 || ponto == nome.Length - 1 ? "" : nome[(ponto + 1)..].ToLowerInvariant();
    }

    /// <summary>
    /// A família de um título pela sua extensão. Uma foto da fototeca é sempre da família foto,
    /// sem depender da lista acima.
    /// </summary>
    internal static string De(string titulo, bool fototeca = false)
    {
        if (fototeca) return Foto;
        var extensao = ExtensaoDe(titulo);
        return extensao.Length > 0 && PorExtensao.TryGetValue(extensao, out var familia) ? familia : Outro;
    }

    /// <summary>
    /// A cláusula SQL da família sobre a coluna dada. O teste é por sufixo
    /// (<c>LIKE '%.pdf'</c>), a derivação desta mesma lista de extensões; "outro" é o
    /// complemento de todas as tabeladas. Lança para uma família desconhecida.
    /// </summary>
    internal static string ClausulaSql(string familia, string coluna)
    {
        if (familia == Outro)
        {
            System.Collections.Generic.IEnumerable<string> conhecidas =
                Tabela.SelectMany(t => t.Extensoes);
            return "NOT (" + string.Join(" OR ",
                conhecidas.Select(e => $"lower({coluna}) LIKE '%.{e}'")) + ")";
        }
        var extensoes = Tabela.FirstOrDefault(t => t.Familia == familia).Extensoes
            ?? throw new ArgumentException("Família desconhecida: " + familia, nameof(familia));
        return "(" + string.Join(" OR ",
            extensoes.Select(e => $"lower({coluna}) LIKE '%.{e}'")) + ")";
    }

    /// <summary>A família de cada extensão (minúscula, sem ponto).</summary>
    private static readonly Dictionary<string, string> PorExtensao = Tabela
        .SelectMany(t => t.Extensoes.Select(e => (Extensao: e, t.Familia)))
        .ToDictionary(p => p.Extensao, p => p.Familia, StringComparer.Ordinal);
}
