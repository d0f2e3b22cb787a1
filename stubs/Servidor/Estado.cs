// Substituto do banco do projeto Supabase (Postgres do Auth e das tabelas): tudo fica em memória e é
// gravado em <dados>/estado.json a cada mudança (gravação atômica: arquivo temporário + troca).
// As respostas de cobrança postas por um teste (/admin) ficam só em memória, nunca no arquivo.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Valvotra.Servidor;

internal sealed class Usuario
{
    public string Id { get; set; } = "";
    public string Email { get; set; } = "";
    public string Hash { get; set; } = "";
    public string Sal { get; set; } = "";
    public DateTimeOffset CriadoEm { get; set; }
    public DateTimeOffset? ConfirmadoEm { get; set; }
    /// <summary>Código pendente por tipo (signup, recovery): só o mais recente vale.</summary>
    public Dictionary<string, CodigoPendente> Codigos { get; set; } = new();
}

internal sealed class CodigoPendente
{
    public string Codigo { get; set; } = "";
    public DateTimeOffset ExpiraEm { get; set; }
}

internal sealed class Sessao
{
    public string Id { get; set; } = "";
    public string UserId { get; set; } = "";
    public bool Encerrada { get; set; }
}

internal sealed class Renovacao
{
    public string SessaoId { get; set; } = "";
    public bool Usado { get; set; }
}

internal sealed class Linha
{
    /// <summary>Dono da linha (auth.uid() de quem a gravou): a RLS de cada tabela.</summary>
    public string Dono { get; set; } = "";
    public JsonObject Dados { get; set; } = new();
}

internal sealed class Gravado
{
    public string Segredo { get; set; } = "";
    public List<Usuario> Usuarios { get; set; } = new();
    public List<Sessao> Sessoes { get; set; } = new();
    public Dictionary<string, Renovacao> Renovacoes { get; set; } = new();
    public Dictionary<string, List<Linha>> Tabelas { get; set; } = new();
}

internal sealed class Estado
{
    private static readonly JsonSerializerOptions Opcoes = new() { WriteIndented = true };

    private readonly string _arquivo;
    internal Gravado G { get; }
    internal object Trava { get; } = new();
    internal string PastaDeDados { get; }

    internal Estado(string pastaDeDados)
    {
        PastaDeDados = pastaDeDados;
        Directory.CreateDirectory(pastaDeDados);
        _arquivo = Path.Combine(pastaDeDados, "estado.json");
        G = File.Exists(_arquivo)
            ? JsonSerializer.Deserialize<Gravado>(File.ReadAllText(_arquivo), Opcoes) ?? new Gravado()
            : new Gravado();
        if (G.Segredo.Length == 0)
        {
            G.Segredo = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
            Gravar();
        }
    }

    /// <summary>Chamar com <see cref="Trava"/> tomada.</summary>
    internal void Gravar()
    {
        var temporario = _arquivo + ".tmp";
        File.WriteAllText(temporario, JsonSerializer.Serialize(G, Opcoes));
        File.Move(temporario, _arquivo, overwrite: true);
    }

    internal List<Linha> Tabela(string nome)
    {
        if (!G.Tabelas.TryGetValue(nome, out var linhas))
            G.Tabelas[nome] = linhas = new List<Linha>();
        return linhas;
    }

    /// <summary>
    /// O correio de saída: cada e-mail "enviado" vira uma linha JSON em &lt;dados&gt;/correio.jsonl
    /// ({"para","tipo","codigo","enviado_em"}), para a pessoa ou o teste ler o código.
    /// </summary>
    internal void Enviar(string para, string tipo, string codigo)
    {
        var linha = new JsonObject
        {
            ["para"] = para,
            ["tipo"] = tipo,
            ["codigo"] = codigo,
            ["enviado_em"] = DateTimeOffset.UtcNow.ToString("O"),
        }.ToJsonString(new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        File.AppendAllText(Path.Combine(PastaDeDados, "correio.jsonl"), linha + "\n");
        Console.WriteLine($"correio: {tipo} para {para}: código {codigo}");
    }
}
