using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorsaNex.Par;

/// <summary>
/// Uma cópia que a CONTA recebeu por completo e que mora na pasta de recebidos
/// deste aparelho.
/// </summary>
internal sealed record CopiaRecebida(
    // Quem é o dono da referência e qual é ela.
    [property: JsonPropertyName("valvotra_id")] string ValvotraId,
    [property: JsonPropertyName("row_key")] string RowKey,
    [property: JsonPropertyName("titulo")] string Titulo,
    // Onde a cópia se encaixava na ÁRVORE de quem mandou.
    [property: JsonPropertyName("caminho_relativo")] string CaminhoRelativo,
    // Absoluto, dentro da raiz de recebidos.
    [property: JsonPropertyName("caminho")] string Caminho,
    [property: JsonPropertyName("nome")] string Nome,
    [property: JsonPropertyName("tamanho")] long Tamanho,
    [property: JsonPropertyName("assinatura")] string Assinatura)
{
    internal string Chave => CliqueNoResultado.Chave(ValvotraId, RowKey);
}

/// <summary>
/// O cadastro das cópias recebidas, guardado num arquivo dentro da pasta de
/// recebidos deste aparelho.
/// </summary>
internal sealed class CacheDeRecebidos
{
    internal const int VersaoDoFormato = 2;

    private readonly string _caminho;
    private readonly string _raizPermitida;
    private readonly string _raizTemporaria;

    internal CacheDeRecebidos(string? caminho = null, string? raizPermitida = null)
    {
        _raizPermitida = raizPermitida ?? PastaDeRecebidos.Caminho;
        _raizTemporaria = Path.Combine(
            Path.GetDirectoryName(Path.GetFullPath(_raizPermitida))!,
            "temporarios");
        _caminho = caminho ?? CaminhoPadrao(_raizPermitida);
    }

    /// <remarks>
    /// Só valem cópias dentro da raiz de recebidos ou da pasta de temporários ao lado dela.
    /// </remarks>
    private bool Contido(string caminho) =>
        NomeSeguroDeArquivo.DentroDaPasta(_raizPermitida, caminho)
        || NomeSeguroDeArquivo.DentroDaPasta(_raizTemporaria, caminho);

    /// <summary>O arquivo do cadastro dentro da raiz de recebidos.</summary>
    internal static string CaminhoPadrao(string raiz) => Path.Combine(raiz, "cache.json");

    /// <summary>O arquivo onde mora o cadastro.</summary>
    internal string Caminho => _caminho;

    /// <summary>
    /// Lê as cópias, descartando registros com dado faltando, fora da raiz
    /// permitida ou apontando para arquivo que não existe.
    /// </summary>
    /// <param name="existeNoDisco">Default <c>File.Exists</c>.</param>
    internal IReadOnlyList<CopiaRecebida> Ler(Func<string, bool>? existeNoDisco = null)
    {
        var existe = existeNoDisco ?? File.Exists;

        string conteudo;
        try
        {
            if (!File.Exists(_caminho)) return Array.Empty<CopiaRecebida>();
            conteudo = File.ReadAllText(_caminho);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Array.Empty<CopiaRecebida>();
        }

        ArquivoDoCache? arquivo;
        try
        {
            arquivo = JsonSerializer.Deserialize<ArquivoDoCache>(conteudo);
        }
        catch (JsonException)
        {
            return Array.Empty<CopiaRecebida>();
        }
        // Versão desconhecida: descarta tudo
        if (arquivo is null || arquivo.Versao != VersaoDoFormato || arquivo.Copias is null)
            return Array.Empty<CopiaRecebida>();

        var validas = new List<CopiaRecebida>();
        validas.AddRange(arquivo.Copias.Where(c =>
            !string.IsNullOrWhiteSpace(c.ValvotraId) && !string.IsNullOrWhiteSpace(c.RowKey)
            && !string.IsNullOrWhiteSpace(c.Caminho)
            && Contido(c.Caminho)
            && existe(c.Caminho)));
        return validas;
    }

    /// <summary>Guarda. Uma falha aqui NÃO é fatal.</summary>
    internal bool Guardar(IEnumerable<CopiaRecebida> copias)
    {
        // Só guarda cópias dentro da raiz permitida
        var bons = copias.Where(c => Contido(c.Caminho)).ToArray();
        var temporario = _caminho + "." + Guid.NewGuid().ToString("N") + ".novo";
        try
        {
            var pasta = Path.GetDirectoryName(_caminho);
            if (!string.IsNullOrEmpty(pasta)) Directory.CreateDirectory(pasta);
            File.WriteAllText(temporario, JsonSerializer.Serialize(new ArquivoDoCache(VersaoDoFormato, bons)));
            File.Move(temporario, _caminho, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Não deixa o temporário para trás
            try { if (File.Exists(temporario)) File.Delete(temporario); }
            catch (Exception inner) when (inner is IOException or UnauthorizedAccessException) { }
            return false;
        }
    }

    /// <summary>O formato do arquivo.</summary>
    internal sealed record ArquivoDoCache(
        [property: JsonPropertyName("versao")] int Versao,
        [property: JsonPropertyName("copias")] IReadOnlyList<CopiaRecebida> Copias);
}
