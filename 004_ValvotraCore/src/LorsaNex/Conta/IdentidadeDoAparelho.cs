using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Valvotra.Autorizacao;

namespace LorsaNex.Conta;

/// <summary>
/// O aparelho como a plataforma reconhece: um <c>valvotra_id</c> por usuário, guardado no perfil.
///
/// <para>Gerado uma vez, guardado, reapresentado depois — o plano passa a saber <i>qual</i> aparelho pede em vez
/// de só <i>que</i> um aparelho pede. <c>user_id ⇒ valvotra_id</c>; mapa no disco, um arquivo.</para>
///
/// <para><b>Nunca pede nada</b>: o identificador é gerado, não perguntado.</para>
/// </summary>
internal sealed class IdentidadeDoAparelho
{
    private readonly string _caminho;

    internal IdentidadeDoAparelho(string? caminho = null) => _caminho = caminho ?? CaminhoPadrao();

    internal string Caminho => _caminho;

    internal const string PlataformaDesteAparelho = "windows";

    internal static string CaminhoPadrao() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valvotra", "aparelho.json");

    /// <summary>O nome que aparece no painel: o apelido que vier do plano, ou o nome da máquina.</summary>
    internal static string NomeLegivel(Guid valvotraId, string? apelido = null)
        => ApresentacaoDoPedido.NomeLegivel(apelido, NomeDoSistema(), "Windows", valvotraId.ToString("d"));

    private static string? NomeDoSistema()
    {
        // MachineName throws InvalidOperationException when the name can't be read. The display
        // name is then built without it.
        try { return Environment.MachineName; }
        // Falta o nome, não o aparelho.
        catch (InvalidOperationException) { return null; }
    }

    /// <summary>
    /// O <c>user_id</c> do plano traduzido para o <c>valvotra_id</c> deste aparelho — gerado na primeira vez.
    /// <c>null</c> sem <c>user_id</c>, ou quando o aparelho não grava (disco cheio, pasta em sync, conta travada).
    /// </summary>
    internal Guid? ParaUsuario(string? userId)
    {
        if (string.IsNullOrEmpty(userId)) return null;
        var mapa = Ler();
        // An entry that isn't a valid Guid is treated as absent and replaced.
        if (mapa.TryGetValue(userId, out var ja) && Guid.TryParse(ja, out var existente)) return existente;
        var novo = Guid.NewGuid();
        mapa[userId] = novo.ToString();
        // On a failed write this returns null rather than an id that was never stored, so any id
        // handed out is one the next start reads back.
        return Gravar(mapa) ? novo : null;
    }

    /// <summary>
    /// O <c>valvotra_id</c> já combinado para esta conta — <b>null</b> se ainda não houve conta; nunca gera.
    /// </summary>
    internal Guid? LerParaUsuario(string? userId)
    {
        if (string.IsNullOrEmpty(userId)) return null;
        return Ler().TryGetValue(userId, out var s) && Guid.TryParse(s, out var g) ? g : null;
    }

    /// <summary>Esquece o mapeamento de um <c>user_id</c> — o que desloga.</summary>
    internal void Esquecer(string? userId)
    {
        if (string.IsNullOrEmpty(userId)) return;
        var mapa = Ler();
        // Writes only when an entry was actually removed.
        if (mapa.Remove(userId)) Gravar(mapa);
    }

    private Dictionary<string, string> Ler()
    {
        // A missing, unreadable or malformed file reads as an empty map. The next write then
        // replaces the file with only the entries written after it.
        if (!File.Exists(_caminho)) return new();
        try { return JsonSerializer.Deserialize(File.ReadAllText(_caminho), RegistroJson.Default.DictionaryStringString) ?? new(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return new(); }
    }

    private bool Gravar(Dictionary<string, string> mapa)
    {
        try
        {
            var pasta = Path.GetDirectoryName(_caminho);
            if (!string.IsNullOrEmpty(pasta)) Directory.CreateDirectory(pasta);
            var json = JsonSerializer.Serialize(mapa, RegistroJson.Default.DictionaryStringString);
            // Written to a side file, then moved over the target, so an interrupted write leaves
            // the previous map intact instead of a truncated one.
            var novo = _caminho + ".novo";
            File.WriteAllText(novo, json);
            File.Move(novo, _caminho, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }
}
