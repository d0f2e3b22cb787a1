namespace Valvotra.Autorizacao;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

/// <summary>
/// Estado persistido por conta, em arquivos de texto numa pasta: os pedidos dispensados, desde
/// quando cada pedido não resolvível é contado e as dispensas sincronizadas. O nome de cada
/// arquivo leva a conta, para separar as contas do mesmo aparelho.
/// </summary>
public sealed class ArquivoDaApresentacao
{
    private readonly object _trava = new();

    public ArquivoDaApresentacao(string pasta, string contaId)
    {
        Pasta = pasta;
        ContaId = contaId;
    }

    private string Pasta { get; }
    public string ContaId { get; }

    /// <summary>
    /// Changing these file names leaves the state already written under the old names behind.
    /// </summary>
    string ArquivoDispensados => Path.Combine(Pasta, "pedidos-dispensados-" + Seguro(ContaId) + ".txt");

    string ArquivoDesde => Path.Combine(Pasta, "pedidos-nao-aprovaveis-desde-" + Seguro(ContaId) + ".txt");

    // Só letra, dígito e hífen passam ao nome do arquivo; o resto vira '_'.
    static string Seguro(string s) => new(s.Select(c => char.IsLetterOrDigit(c) || c == '-' ? c : '_').ToArray());

    /// <summary>Os dispensados da conta; vazio quando o arquivo não existe ou falha a
    /// leitura.</summary>
    public HashSet<string> LerDispensados()
    {
        try
        {
            // Empty lines are ignored, which is why Dispensar never stores an empty id.
            return File.Exists(ArquivoDispensados)
                ? File.ReadAllLines(ArquivoDispensados).Where(l => l.Length > 0).ToHashSet()
                : [];
        }
        catch (IOException)
        {
            return [];
        }
    }

    /// <summary>Reescreve o arquivo da conta (criando a pasta, se preciso); falha de escrita é
    /// engolida.</summary>
    public void GravarDispensados(IEnumerable<string> ids)
    {
        try
        {
            Directory.CreateDirectory(Pasta);
            // Ordinal sorting gives the same file content for the same set, whatever the iteration
            // order.
            File.WriteAllLines(ArquivoDispensados, ids.Order(StringComparer.Ordinal));
        }
        catch (IOException)
        {
        }
    }

    /// <summary>Desde quando cada pedido não resolvível é contado, em segundos; vazio quando o
    /// arquivo não existe ou falha a leitura; linhas que não voltam a número são puladas em
    /// silêncio.</summary>
    public Dictionary<string, long> LerDesde()
    {
        // If an id appears on several lines, the last line wins.
        var resultado = new Dictionary<string, long>();
        try
        {
            if (!File.Exists(ArquivoDesde)) return resultado;
            foreach (var linha in File.ReadAllLines(ArquivoDesde))
            {
                // Only lines with exactly two tab-separated fields count, so an id containing a
                // tab is lost on read.
                var campos = linha.Split('\t');
                if (campos.Length == 2 && long.TryParse(campos[1], out var valor))
                    resultado[campos[0]] = valor;
            }
        }
        catch (IOException)
        {
        }
        return resultado;
    }

    /// <summary>Mesma higiene de <see cref="GravarDispensados"/>: criação da pasta e falha de
    /// escrita engolida.</summary>
    public void GravarDesde(IReadOnlyDictionary<string, long> desde)
    {
        try
        {
            Directory.CreateDirectory(Pasta);
            File.WriteAllLines(ArquivoDesde, desde.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + "\t" + p.Value));
        }
        catch (IOException)
        {
        }
    }

    public void Dispensar(string requestId)
    {
        if (requestId.Length == 0) return;
        // This is a read-modify-write outside _trava, so concurrent calls can overwrite each
        // other's additions.
        var dispensados = LerDispensados();
        dispensados.Add(requestId);
        GravarDispensados(dispensados);
    }

    string ArquivoDispensas => Path.Combine(Pasta, "pedidos-dispensas-sincronizadas-" + Seguro(ContaId) + ".txt");

    /// <summary>
    /// As dispensas guardadas, cada uma com o bit de depositada — linhas que não voltam a uma
    /// dispensa válida são puladas em silêncio, como em <see cref="LerDispensados"/>.
    /// </summary>
    public List<(DispensaDePedido Dispensa, bool Depositada)> LerDispensas()
    {
        var resultado = new List<(DispensaDePedido, bool)>();
        try
        {
            if (!File.Exists(ArquivoDispensas)) return resultado;
            foreach (var linha in File.ReadAllLines(ArquivoDispensas))
            {
                var campos = linha.Split('\t');
                if (campos.Length != 3) continue;
                string canonico;
                // The canonical form is stored in base64 because it contains newlines that would
                // break the one-line-per-entry format.
                try { canonico = Encoding.UTF8.GetString(Convert.FromBase64String(campos[1])); }
                catch (FormatException) { continue; }
                var dispensa = DispensaDePedido.DoCanonico(canonico, campos[2]);
                // Only the exact text "1" means deposited; any other value reads as not deposited.
                if (dispensa is not null) resultado.Add((dispensa, campos[0] == "1"));
            }
        }
        catch (IOException)
        {
        }
        return resultado;
    }

    /// <summary>
    /// Junta as dispensas novas desta conta às guardadas: acrescenta as que faltam e marca como
    /// depositadas as já guardadas quando <paramref name="depositadas"/> é verdadeiro. Só regrava
    /// o arquivo, por um temporário, quando algo mudou; falha de escrita é engolida.
    /// </summary>
    public void GuardarDispensas(IEnumerable<DispensaDePedido> novas, bool depositadas)
    {
        // The read happens inside the lock so the merge starts from the latest file written by
        // this instance.
        lock (_trava)
        {
            var guardadas = LerDispensas();
            var mudou = false;
            foreach (var dispensa in novas)
            {
                // Dispensas from other accounts never enter this account's file.
                if (dispensa.ContaId != ContaId) continue;
                var indice = guardadas.FindIndex(x => x.Dispensa.Id == dispensa.Id);
                if (indice < 0)
                {
                    guardadas.Add((dispensa, depositadas));
                    mudou = true;
                }
                else if (depositadas && !guardadas[indice].Depositada)
                {
                    guardadas[indice] = (guardadas[indice].Dispensa, true);
                    mudou = true;
                }
            }
            if (!mudou) return;
            try
            {
                Directory.CreateDirectory(Pasta);
                // Writing to a temporary file and then moving it means a reader sees either the
                // old file or the new one, not a partial write.
                var tmp = ArquivoDispensas + ".tmp";
                File.WriteAllLines(tmp, guardadas.Select(x => (x.Depositada ? "1" : "0") + "\t" + Convert.ToBase64String(Encoding.UTF8.GetBytes(x.Dispensa.Canonico())) + "\t" + x.Dispensa.Assinatura));
                File.Move(tmp, ArquivoDispensas, overwrite: true);
            }
            catch (IOException)
            {
            }
        }
    }
}
