/*
 * Serializes and parses an ordered key=value table with one field per line. Por stores each key
 * once, in both a dictionary and an order list, so Texto writes optional "# " comment lines and
 * then the fields in insertion order. Ler rebuilds a table by splitting on '\n' and skipping blank
 * and '#' lines.
 */
using System.Text;

namespace Valvotra.Autorizacao;

/// <summary>
/// Texto chave=valor em ordem de inserção, uma chave por linha; linhas com
/// <c>#</c> são comentário. Barra invertida e quebra de linha no valor saem
/// escapadas, para a forma ser sempre uma linha por campo.
/// </summary>
public sealed class Tabela
{
    private readonly Dictionary<string, string> _valores = new(StringComparer.Ordinal);
    private readonly List<string> _ordem = [];

    /// <summary>As chaves, na ordem do texto.</summary>
    public IReadOnlyList<string> Ordem => _ordem;

    public void Por(string chave, string valor)
    {
        // The duplicate check throws before anything is stored, so the dictionary and the order
        // list stay in step.
        if (_valores.ContainsKey(chave))
            throw new ErroContrato(CategoriaAut.CampoDuplicado, "campo duplicado: " + chave);
        _valores[chave] = valor;
        _ordem.Add(chave);
    }

    public bool Tem(string chave) => _valores.ContainsKey(chave);

    public string Exigir(string chave) =>
        _valores.TryGetValue(chave, out var v) ? v
            : throw new ErroContrato(CategoriaAut.CampoAusente, "campo ausente: " + chave);

    public string Texto(params string[] comentarios)
    {
        var sb = new StringBuilder();
        foreach (var c in comentarios) sb.Append("# ").Append(c).Append('\n');
        foreach (var k in _ordem) sb.Append(k).Append('=').Append(Escapar(_valores[k])).Append('\n');
        return sb.ToString();
    }

    public static Tabela Ler(string texto)
    {
        var t = new Tabela();
        foreach (var linha in texto.Split('\n'))
        {
            if (linha.Length == 0 || linha.StartsWith('#')) continue;
            var p = linha.IndexOf('=');
            // p <= 0 rejects a line with no '=' and a line that starts with '='. Only the first
            // '=' splits the line, so a value may contain '=' but a key cannot.
            if (p <= 0) throw new ErroContrato(CategoriaAut.Contrato, "linha sem chave=valor");
            t.Por(linha[..p], Desescapar(linha[(p + 1)..]));
        }
        return t;
    }

    private static string Escapar(string v) => v.Replace("\\", "\\\\").Replace("\n", "\\n");

    private static string Desescapar(string v)
    {
        if (!v.Contains('\\')) return v;
        var sb = new StringBuilder(v.Length);
        for (var i = 0; i < v.Length; i++)
        {
            if (v[i] == '\\' && i + 1 < v.Length)
            {
                // An escaped 'n' becomes a newline, and any other escaped character is kept as
                // written, so "\\\\" gives one backslash. A lone backslash at the end is copied
                // unchanged.
                sb.Append(v[++i] == 'n' ? '\n' : v[i]);
                continue;
            }
            sb.Append(v[i]);
        }
        return sb.ToString();
    }
}
