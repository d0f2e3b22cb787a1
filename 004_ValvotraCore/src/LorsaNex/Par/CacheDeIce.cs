using System;
using System.IO;
using System.Text.Json;

namespace LorsaNex.Par;

/// <summary>
/// O arquivo onde mora a configuração de ICE de uma conta, para que ela
/// sobreviva ao processo. Só o que ainda não expirou é devolvido na leitura.
/// </summary>
internal sealed class CacheDeIce(string caminho)
{
    /// <summary>Caminho do arquivo.</summary>
    internal string Caminho => caminho;

    /// <summary>
    /// O caminho do cache de uma CONTA.
    /// </summary>
    internal static string CaminhoPadrao(string userId) =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Valvotra",
            "ice-" + userId + ".json");

    /// <summary>
    /// Guarda, gravando num temporário e trocando no fim. Uma falha aqui NÃO é fatal.
    /// </summary>
    internal bool Guardar(ConfiguracaoIce configuracao)
    {
        if (configuracao.Servidores is null || configuracao.Servidores.Count == 0)
            return false;
        var temporario = caminho + "." + Guid.NewGuid().ToString("N") + ".novo";
        try
        {
            var pasta = Path.GetDirectoryName(caminho);
            if (!string.IsNullOrEmpty(pasta)) Directory.CreateDirectory(pasta);
            File.WriteAllText(temporario, JsonSerializer.Serialize(configuracao));
            File.Move(temporario, caminho, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Descartar(temporario);
            return false;
        }
    }

    /// <summary>Lê o que tem — <b>só</b> o que expirou não.</summary>
    internal ConfiguracaoIce? Ler(DateTimeOffset agora)
    {
        string conteudo;
        try
        {
            if (!File.Exists(caminho)) return null;
            conteudo = File.ReadAllText(caminho);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }

        ConfiguracaoIce? lida;
        try
        {
            lida = JsonSerializer.Deserialize<ConfiguracaoIce>(conteudo);
        }
        catch (JsonException)
        {
            return null;
        }
        if (lida?.Servidores is null || lida.Servidores.Count == 0) return null;

        var validos = lida.Validos(agora);
        return validos.Count == 0 ? null : new ConfiguracaoIce(lida.ExpiraEm, validos);
    }

    internal void Esquecer()
    {
        try
        {
            if (File.Exists(caminho)) File.Delete(caminho);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static void Descartar(string caminho)
    {
        try
        {
            if (File.Exists(caminho)) File.Delete(caminho);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
