using System.Text.Json.Nodes;

namespace Valvotra.Autorizacao;

// Usuário da conta de avaliação configurada neste PC.
public static class ConfiguracaoDeAvaliacao
{
    /// <summary>
    /// Per-user local application data folder, so each Windows user has their own file.
    /// </summary>
    public static string Caminho => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Valvotra", "avaliacao.json");

    // user_id do arquivo, aparado e em minúsculas; ausente, vazio ou ilegível dá null.
    public static string? UserId(string? caminho = null)
    {
        try
        {
            // A user_id that is not a JSON string throws and falls to null.
            var id = JsonNode.Parse(File.ReadAllText(caminho ?? Caminho))?["user_id"]?.GetValue<string>();
            return string.IsNullOrWhiteSpace(id) ? null : id.Trim().ToLowerInvariant();
        }
        catch (Exception) { return null; }
    }
}
