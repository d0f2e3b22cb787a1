// Substituto do registro do usuário do Windows (HKCU ...\CurrentVersion\Run e a entrada de desinstalação por
// usuário) fora do Windows: os mesmos valores num arquivo JSON em LocalApplicationData/Valvotra/registro-do-usuario.json.
// Só é escolhido quando OperatingSystem.IsWindows() é falso (MigracaoNoWindows.ParaEsteUsuario).
using System.Text.Json;

namespace LorsaNex.Instalacao;

/// <summary>
/// Keeps the Run values and the per-user uninstall entry as two JSON objects of string pairs, reads
/// the file again on every call, and rewrites it whole through a .tmp file.
/// </summary>
internal sealed class RegistroDoUsuarioEmArquivo : IRegistroDoUsuario
{
    private const string Run = "run";
    private const string Desinstalacao = "desinstalacao";
    private readonly string _caminho;

    internal RegistroDoUsuarioEmArquivo(string? caminho = null)
    {
        _caminho = caminho ?? CaminhoPadrao();
    }

    internal static string CaminhoPadrao() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valvotra", "registro-do-usuario.json");

    public IReadOnlyList<KeyValuePair<string, string>> ValoresDoRun() =>
        Ler().TryGetValue(Run, out var run) ? run.Where(v => v.Value.Length > 0).ToList() : [];

    public void GravarNoRun(string nome, string valor)
    {
        var tudo = Ler();
        if (!tudo.TryGetValue(Run, out var run)) tudo[Run] = run = new(StringComparer.OrdinalIgnoreCase);
        run[nome] = valor;
        Gravar(tudo);
    }

    public void ApagarDoRun(string nome)
    {
        var tudo = Ler();
        if (tudo.TryGetValue(Run, out var run) && run.Remove(nome)) Gravar(tudo);
    }

    public IReadOnlyList<KeyValuePair<string, string>>? EntradaDeDesinstalacaoPorUsuario() =>
        Ler().TryGetValue(Desinstalacao, out var entrada) ? entrada.ToList() : null;

    public void ApagarEntradaDeDesinstalacaoPorUsuario()
    {
        var tudo = Ler();
        if (tudo.Remove(Desinstalacao)) Gravar(tudo);
    }

    private Dictionary<string, Dictionary<string, string>> Ler()
    {
        var tudo = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        if (!File.Exists(_caminho)) return tudo;
        using var doc = JsonDocument.Parse(File.ReadAllBytes(_caminho));
        foreach (var chave in doc.RootElement.EnumerateObject())
        {
            var valores = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Unlike the registry, which holds typed values, this stub holds only strings; a JSON
            // null becomes empty, and ValoresDoRun leaves such values out.
            foreach (var v in chave.Value.EnumerateObject()) valores[v.Name] = v.Value.GetString() ?? "";
            tudo[chave.Name] = valores;
        }
        return tudo;
    }

    private void Gravar(Dictionary<string, Dictionary<string, string>> tudo)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_caminho)!);
        using var memoria = new MemoryStream();
        using (var w = new Utf8JsonWriter(memoria, new JsonWriterOptions { Indented = true }))
        {
            w.WriteStartObject();
            foreach (var (chave, valores) in tudo)
            {
                w.WriteStartObject(chave);
                foreach (var (nome, valor) in valores) w.WriteString(nome, valor);
                w.WriteEndObject();
            }
            w.WriteEndObject();
        }
        var temporario = _caminho + ".tmp";
        File.WriteAllBytes(temporario, memoria.ToArray());
        File.Move(temporario, _caminho, overwrite: true);
    }
}
