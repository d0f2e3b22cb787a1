using System.Globalization;
using System.Text;

namespace LorsaNex.Par;

/// <summary>
/// O DIAGNOSTICO DE MINIATURAS: uma linha curta por etapa, com ids encurtados e codigos limpos, para o
/// pesquisador e para o produtor.
/// </summary>
internal static class DiagnosticoDeMiniaturas
{
    /// <summary>A versao deste diagnostico.</summary>
    internal const string Versao = "valvotra-diag-miniaturas-v1";

    /// <summary>
    /// These role names pass through Codigo.Limpo, so they must stay lowercase letters and hyphens
    /// to print unchanged.
    /// </summary>
    internal const string Pesquisador = "pesquisador";
    internal const string Produtor = "produtor";

    /// <summary>Uma linha de diagnostico de miniatura, com ids curtos e codigos limpos.</summary>
    internal static string Linha(
        string papel, string? tid, string? sid, string etapa,
        string? motivo = null, int? codigo = null, int? largura = null, int? altura = null,
        long? bytes = null, long? ms = null)
        => Montar(papel, IdCurto.De(tid), IdCurto.De(sid), etapa, motivo, codigo, largura, altura, bytes, ms);

    /// <summary>Sobrecarga para o caminho do pesquisador, que ja tem os componentes do pareamento como Guid.</summary>
    internal static string Linha(
        string papel, Guid tid, Guid sid, string etapa,
        string? motivo = null, int? codigo = null, int? largura = null, int? altura = null,
        long? bytes = null, long? ms = null)
        => Montar(papel, IdCurto.De(tid), IdCurto.De(sid), etapa, motivo, codigo, largura, altura, bytes, ms);

    private static string Montar(
        string papel, string tid, string sid, string etapa,
        string? motivo, int? codigo, int? largura, int? altura, long? bytes, long? ms)
    {
        // 128 is only the starting capacity; the builder grows for longer lines.
        var sb = new StringBuilder("DIAG MINIATURA papel=", 128)
            .Append(Codigo.Limpo(papel)).Append(" tid=").Append(tid).Append(" sid=").Append(sid)
            .Append(" etapa=").Append(Codigo.Limpo(etapa));

        // Motivo tem cardinalidade fechada POR CONTRATO: cada chamador passa um codigo enumerado, NUNCA uma frase
        // — um texto aqui poderia carregar assinatura, caminho ou titulo, que a privacidade deste sistema proibe.
        if (motivo is not null) sb.Append(" motivo=").Append(Codigo.Limpo(motivo));

        if (codigo is { } c) sb.Append(" codigo=").Append(c.ToString(CultureInfo.InvariantCulture));
        // Width and height are written only as a pair, so one without the other is dropped.
        if (largura is { } l && altura is { } a)
        {
            sb.Append(" largura=").Append(l.ToString(CultureInfo.InvariantCulture))
              .Append(" altura=").Append(a.ToString(CultureInfo.InvariantCulture));
        }
        if (bytes is { } b) sb.Append(" bytes=").Append(b.ToString(CultureInfo.InvariantCulture));
        if (ms is { } mili) sb.Append(" ms=").Append(mili.ToString(CultureInfo.InvariantCulture));

        return sb.ToString();
    }
}

/// <summary>
/// Uma linha de diagnostico de eventos do par, com ids curtos e codigos limpos.
/// </summary>
internal static class DiagnosticoDoPar
{
    internal static string Linha(string par, string sid, string evento, string motivo) =>
        $"DIAG PAR par={IdCurto.De(par)} sid={IdCurto.De(sid)} evento={Codigo.Limpo(evento)} motivo={Codigo.Limpo(motivo)}";
}

/// <summary>
/// Permite emitir a primeira ocorrencia e depois uma a cada N, sem criar um objeto por ocorrencia. Usado por
/// falhas previstas que podem repetir-se muitas vezes: logo a 1.a ocorrencia, depois uma a cada N.
/// </summary>
internal sealed class AmostraDeOcorrencias
{
    private readonly int _aCada;
    private int _total;

    public AmostraDeOcorrencias(int aCada = 20) => _aCada = aCada;

    /// <summary>Conta mais uma ocorrencia e diz se esta e a primeira ou uma multipla do intervalo.</summary>
    internal bool Contar(out int total)
    {
        // Interlocked keeps the count exact when several threads report the same failure at once.
        total = Interlocked.Increment(ref _total);
        // With aCada 20, occurrences 1, 20, 40 and so on return true, and 2 to 19 stay silent.
        return total == 1 || total % _aCada == 0;
    }
}

/// <summary>Codigos dos diagnosticos: so letras, digitos e hifen, em minusculas.</summary>
internal static class Codigo
{
    /// <summary>
    /// O maior comprimento aceito para um codigo. Qualquer texto maior e tratado como mensagem, caminho ou
    /// titulo externo.
    /// </summary>
    private const int Teto = 48;

    internal static string Limpo(string? texto)
    {
        // A missing code prints as "-", so it can be told apart from a rejected one.
        if (string.IsNullOrEmpty(texto)) return "-";
        // The length is checked before the scan, so a long message is rejected without building
        // anything.
        if (texto.Length > Teto) return "invalido";

        var saida = new StringBuilder(texto.Length);
        foreach (var c in texto)
        {
            // One stray character rejects the whole text instead of being stripped: "Falha X"
            // gives invalido, and "Falha-X" gives falha-x.
            if (c is not ((>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-'))
                return "invalido";
            saida.Append(char.ToLowerInvariant(c));
        }
        return saida.ToString();
    }
}
