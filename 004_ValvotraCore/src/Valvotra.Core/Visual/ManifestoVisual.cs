namespace Valvotra.Core.Visual;

/// <summary>
/// Um arquivo de um artefato: o caminho relativo, de onde baixá-lo, o
/// hash e o tamanho que o manifesto garante.
/// </summary>
public sealed class ArquivoDoArtefato
{
    [System.Text.Json.Serialization.JsonPropertyName("relative_path")]
    public string RelativePath { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("url")]
    public string Url { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("size_bytes")]
    public long SizeBytes { get; set; }

    /// <summary>
    /// Se o caminho relativo fica dentro da pasta do artefato: nada de
    /// raiz, drive, barra invertida, barra dupla, "." ou "..".
    /// </summary>
    public bool CaminhoEhSeguro()
    {
        if (string.IsNullOrEmpty(RelativePath))
        {
            return false;
        }

        if (RelativePath.StartsWith('/') || RelativePath.StartsWith('\\'))
        {
            return false;
        }

        if (RelativePath.Contains('\\') || RelativePath.Contains("//"))
        {
            return false;
        }

        if (System.IO.Path.IsPathRooted(RelativePath))
        {
            return false;
        }

        var partes = RelativePath.Split('/');
        return partes.Length > 0 && partes.All(p => p.Length > 0 && p != "." && p != "..");
    }
}

/// <summary>
/// Um artefato do manifesto: o que ele guarda e onde ele vai morar.
/// </summary>
public sealed class ArtefatoDoManifesto
{
    [System.Text.Json.Serialization.JsonPropertyName("artifact_id")]
    public string ArtifactId { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("artifact_type")]
    public string ArtifactType { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("artifact_version")]
    public string ArtifactVersion { get; set; } = "";
    // Só os artefatos que compõem o espaço de busca carregam dimensão,
    // formato e o identificador dele.
    [System.Text.Json.Serialization.JsonPropertyName("embedding_space_id")]
    public string? EmbeddingSpaceId { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("dimension")]
    public int? Dimension { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("embedding_format")]
    public string? EmbeddingFormat { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("directory_name")]
    public string DirectoryName { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("files")]
    public List<ArquivoDoArtefato> Files { get; set; } = new();

    public long BytesTotais => Files.Sum(f => f.SizeBytes);
}

/// <summary>
/// O manifesto de modelos: quais modelos a build garante, em quais
/// artefatos, com que identidade.
/// </summary>
public sealed class ManifestoVisual
{
    public const int EsquemaSuportado = 1;
    public const string Plataforma = "windows";

    [System.Text.Json.Serialization.JsonPropertyName("manifest_schema_version")]
    public int ManifestSchemaVersion { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("model_set_id")]
    public string ModelSetId { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("model_version")]
    public string ModelVersion { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("embedding_space_id")]
    public string EmbeddingSpaceId { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("platform")]
    public string Platform { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("generation")]
    public int Generation { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("minimum_app_version")]
    public string? MinimumAppVersion { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("channel")]
    public string? Channel { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("artifacts")]
    public List<ArtefatoDoManifesto> Artifacts { get; set; } = new();

    public ArtefatoDoManifesto? Artefato(string id)
        => Artifacts.FirstOrDefault(a => a.ArtifactId == id);
}

/// <summary>
/// O manifesto recusado no aceite: incompatível, faltando campo ou
/// inválido por qualquer outro motivo.
/// </summary>
public sealed class ErroDoManifestoException(string m) : System.Exception(m);
