/*
 * Defines the JSON envelope that carries a base64 manifest and its base64 signature, plus the
 * exception raised when VerificadorDeManifesto rejects an envelope; each property maps to a
 * snake_case JSON field.
 */
using System.Text.Json.Serialization;

namespace Valvotra.Core.Visual;

public sealed class EnvelopeAssinado
{
    public const int VersaoSuportada = 1;
    /// <summary>
    /// The verifier matches this case-insensitively, so "ED25519" is also accepted.
    /// </summary>
    public const string AlgoritmoSuportado = "ed25519";

    /// <summary>
    /// A missing field leaves 0, which the verifier rejects as an unsupported version.
    /// </summary>
    [JsonPropertyName("envelope_version")]
    public int EnvelopeVersion { get; set; }

    [JsonPropertyName("key_id")]
    public string KeyId { get; set; } = "";

    [JsonPropertyName("algorithm")]
    public string Algorithm { get; set; } = "";

    [JsonPropertyName("manifest_b64")]
    public string ManifestB64 { get; set; } = "";

    [JsonPropertyName("signature_b64")]
    public string SignatureB64 { get; set; } = "";
}

public sealed class ErroDaAssinaturaException : Exception
{
    public ErroDaAssinaturaException(string m) : base(m) { }
}
