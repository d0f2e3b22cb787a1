using System.Text.Json;

namespace LorsaNex.Conta;

/// <summary>
/// O ambiente de teste comercial: um arquivo local que aponta as funções comerciais (plano, teste gratuito)
/// para um projeto de teste, <b>até <see cref="ExpiraEm"/></b>. Vencido, ilegível ou ausente, vale a produção.
/// O arquivo é relido a cada chamada (<see cref="SeletorComercial"/>): a troca vale sem reiniciar.
/// </summary>
/// <remarks>
/// Formato (<c>%LOCALAPPDATA%\Valvotra\ambiente-comercial-de-teste.json</c>):
/// <c>{"projeto_de_teste": "...", "url": "https://...", "chave_publicavel": "...", "expira_em": "2026-12-31T00:00:00Z"}</c>.
/// </remarks>
internal sealed record AmbienteComercialDeTeste(
    string ProjetoDeTeste,
    string Url,
    string ChavePublicavel,
    DateTimeOffset ExpiraEm)
{
    internal const string NomeDoArquivo = "ambiente-comercial-de-teste.json";

    internal static string CaminhoPadrao() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valvotra", NomeDoArquivo);

    /// <summary>
    /// O ambiente que vale <paramref name="agora"/>, ou <c>null</c>. <paramref name="estado"/>:
    /// <c>ausente</c>, <c>ilegível</c>, <c>vencido</c> ou <c>ativo</c>.
    /// </summary>
    internal static AmbienteComercialDeTeste? Ler(DateTimeOffset agora, out string estado, string? caminho = null)
    {
        caminho ??= CaminhoPadrao();
        byte[] bytes;
        try
        {
            if (!File.Exists(caminho)) { estado = "ausente"; return null; }
            bytes = File.ReadAllBytes(caminho);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            estado = "ilegível";
            return null;
        }

        AmbienteComercialDeTeste ambiente;
        try
        {
            using var doc = JsonDocument.Parse(bytes);
            var r = doc.RootElement;
            var projeto = r.GetProperty("projeto_de_teste").GetString();
            var url = r.GetProperty("url").GetString();
            var chave = r.GetProperty("chave_publicavel").GetString();
            var expira = r.GetProperty("expira_em").GetDateTimeOffset();
            if (string.IsNullOrWhiteSpace(projeto) || string.IsNullOrWhiteSpace(chave)
                || !Uri.TryCreate(url, UriKind.Absolute, out var uri)
                || uri.Scheme is not ("https" or "http"))
            {
                estado = "ilegível";
                return null;
            }
            ambiente = new AmbienteComercialDeTeste(projeto, url!, chave, expira);
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            estado = "ilegível";
            return null;
        }

        if (agora >= ambiente.ExpiraEm)
        {
            estado = "vencido";
            return null;
        }
        estado = "ativo";
        return ambiente;
    }

    /// <summary>A carga (payload) de um JWT, sem conferir a assinatura; <c>null</c> se não for um JWT legível.</summary>
    internal static JsonElement? CargaDoJwt(string jwt)
    {
        try
        {
            var partes = jwt.Split('.');
            if (partes.Length < 2) return null;
            var carga = partes[1].Replace('-', '+').Replace('_', '/');
            carga = carga.PadRight(carga.Length + (4 - carga.Length % 4) % 4, '=');
            using var doc = JsonDocument.Parse(Convert.FromBase64String(carga));
            return doc.RootElement.Clone();
        }
        catch (Exception e) when (e is FormatException or JsonException)
        {
            return null;
        }
    }
}
