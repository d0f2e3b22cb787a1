using System.Globalization;

namespace Valvotra.Core.Apresentacao;

/// <summary>
/// Números em português do Brasil. Ponto agrupa milhar, vírgula separa decimal — o formato da
/// casa toda, e o que estava espalhado como <c>F1</c> e <c>N0</c> em cada código.
/// Invariante de cultura: número que sai daqui vira pedaço de texto, e separador que depende
/// de quem abriu o programa faz caminho errado conforme o computador da pessoa.
/// </summary>
public static class FormatacaoPtBr
{
    public static string Inteiro(long n)
    {
        if (n < 0) return "0";
        var dig = n.ToString(CultureInfo.InvariantCulture);
        if (dig.Length <= 3) return dig;
        var sb = new System.Text.StringBuilder(dig.Length + dig.Length / 3);
        var grupo = dig.Length % 3; if (grupo == 0) grupo = 3;
        sb.Append(dig, 0, grupo);
        for (var i = grupo; i < dig.Length; i += 3) { sb.Append('.'); sb.Append(dig, i, 3); }
        return sb.ToString();
    }

    public static string Decimal(double valor, int casas)
    {
        if (double.IsNaN(valor) || double.IsInfinity(valor)) return "0";
        var a = Math.Round(Math.Abs(valor), casas, MidpointRounding.AwayFromZero);
        // string com ponto decimal, separa a parte inteira (com milhar) da decimal (com vírgula)
        var raw = a.ToString("F" + casas.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        var ponto = raw.IndexOf('.');
        var inteiro = ponto < 0 ? raw : raw[..ponto];
        var frac = ponto < 0 ? "" : raw[(ponto + 1)..];
        var sinal = valor < 0 ? "-" : "";
        var comMilhar = Inteiro(long.Parse(inteiro, CultureInfo.InvariantCulture));
        return casas == 0 || frac.Length == 0 ? sinal + comMilhar : sinal + comMilhar + "," + frac;
    }

    public static string Plural(long n, string um, string varios) => n == 1 ? um : varios;

    // tamanho de arquivo em base 1024: 0 MB para nada, KB abaixo de 1 MB, depois MB e GB
    public static string Bytes(long b)
    {
        if (b <= 0) return "0 MB";
        if (b < 1024L * 1024) return Decimal(b / 1024.0, 0) + " KB";
        if (b < 1024L * 1024 * 1024) return Decimal(b / 1048576.0, 1) + " MB";
        return Decimal(b / 1073741824.0, 2) + " GB";
    }

    public static string Andamento(int processadas, int total, bool totalConhecido) =>
        totalConhecido
            ? $"{Inteiro(processadas)} de {Inteiro(total)} {Plural(total, "foto", "fotos")} {Plural(total, "processada", "processadas")}"
            : (processadas == 0 ? "" : $"{Inteiro(processadas)} {Plural(processadas, "foto", "fotos")} {Plural(processadas, "indexada", "indexadas")}");

    public static string Detalhe(int indexadas, int pendentes, int semSuporte, int comFalha)
    {
        var partes = new List<string>(4);
        if (indexadas > 0) partes.Add(Inteiro(indexadas) + " " + Plural(indexadas, "indexada", "indexadas"));
        if (pendentes > 0) partes.Add(Inteiro(pendentes) + " " + Plural(pendentes, "pendente", "pendentes"));
        if (semSuporte > 0) partes.Add(Inteiro(semSuporte) + " sem suporte");
        if (comFalha > 0) partes.Add(Inteiro(comFalha) + " com falha");
        return string.Join(" · ", partes);
    }

    /// <summary>Tamanho em bytes no estilo que o Windows usa: B, KB, MB, GB com a casa decimal estável.</summary>
    public static string TamanhoDeArquivo(long bytes)
    {
        const long KB = 1000, MB = KB * 1000, GB = MB * 1000;
        return bytes < 0 ? "—" :
               bytes < KB ? Inteiro(bytes) + " B" :
               bytes < MB ? Decimal(bytes / (double)KB, 0) + " KB" :
               bytes < GB ? Decimal(bytes / (double)MB, 1) + " MB" :
                            Decimal(bytes / (double)GB, 1) + " GB";
    }

    /// <summary>Data curta (dia mês, hora) como o Windows mostra: &quot;3 mai., 15:04&quot;.</summary>
    public static string DataCurta(long ms)
    {
        var dt = DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime().DateTime;
        return dt.Day.ToString(CultureInfo.InvariantCulture) + " " + Meses[dt.Month - 1]
             + ", " + dt.Hour.ToString("00", CultureInfo.InvariantCulture)
             + ":" + dt.Minute.ToString("00", CultureInfo.InvariantCulture);
    }

    private static readonly string[] Meses = ["jan.", "fev.", "mar.", "abr.", "mai.", "jun.", "jul.", "ago.", "set.", "out.", "nov.", "dez."];
}
