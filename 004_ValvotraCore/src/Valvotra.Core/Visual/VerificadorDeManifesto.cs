/*
 * Checks and parses model manifests in two steps. BytesVerificados reads a JSON envelope, checks
 * its version, algorithm, key id, base64 fields and Ed25519 signature with BouncyCastle, and
 * returns the signed manifest bytes; any failure raises ErroDaAssinaturaException. Ler parses
 * manifest bytes as ManifestoVisual and enforces structural rules, raising
 * ErroDoManifestoException. Ler checks no signature, so its input is expected to come from
 * BytesVerificados. CompararVersoes supplies the numeric version order used for the minimum app
 * version.
 */
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Valvotra.Core.Visual;

public static class VerificadorDeManifesto
{
    /// <summary>Confere a assinatura do envelope e devolve os bytes do manifesto assinado.</summary>
    public static byte[] BytesVerificados(byte[] envelope, ChaveiroDeModelos? chaveiro = null)
    {
        // Without a keyring, the app's built-in keys are used.
        chaveiro ??= ChaveiroDeModelos.DoApp;

        EnvelopeAssinado? env;
        try
        {
            env = JsonSerializer.Deserialize<EnvelopeAssinado>(envelope);
        }
        catch (Exception e)
        {
            // Any deserializer failure is rethrown with its message under the one exception type.
            throw new ErroDaAssinaturaException("envelope inválido: " + e.Message);
        }
        // A JSON null literal deserializes to null.
        if (env is null)
            throw new ErroDaAssinaturaException("envelope vazio");
        if (env.EnvelopeVersion != EnvelopeAssinado.VersaoSuportada)
            throw new ErroDaAssinaturaException($"versão de envelope não suportada: {env.EnvelopeVersion}");
        if (!string.Equals(env.Algorithm, EnvelopeAssinado.AlgoritmoSuportado, StringComparison.OrdinalIgnoreCase))
            throw new ErroDaAssinaturaException("algoritmo não suportado: " + env.Algorithm);
        // A missing key_id stays empty and fails the lookup; a key that is not 32 bytes is
        // reported the same way as an unknown one.
        if (!chaveiro.Chaves.TryGetValue(env.KeyId, out var chave) || chave.Length != 32)
            throw new ErroDaAssinaturaException("chave desconhecida: " + env.KeyId);

        byte[] manifesto;
        try
        {
            manifesto = Convert.FromBase64String(env.ManifestB64);
        }
        catch
        {
            // Any base64 decoding failure lands here.
            throw new ErroDaAssinaturaException("manifest_b64 inválido");
        }

        byte[] assinatura;
        try
        {
            assinatura = Convert.FromBase64String(env.SignatureB64);
        }
        catch
        {
            throw new ErroDaAssinaturaException("signature_b64 inválido");
        }
        // Ed25519 signatures are 64 bytes, so any other length is rejected before verifying.
        if (assinatura.Length != 64)
            throw new ErroDaAssinaturaException($"assinatura com {assinatura.Length} bytes, esperados 64");

        var verificador = new Ed25519Signer();
        // Passing false puts the signer in verify mode; the key is read from offset 0.
        verificador.Init(false, new Ed25519PublicKeyParameters(chave, 0));
        // The signature covers the decoded manifest bytes, not the base64 text.
        verificador.BlockUpdate(manifesto, 0, manifesto.Length);
        if (!verificador.VerifySignature(assinatura))
            throw new ErroDaAssinaturaException("assinatura não confere");

        // Only bytes that passed verification are returned.
        return manifesto;
    }

    public static ManifestoVisual Ler(byte[] bytes, string? versaoDoApp = null)
    {
        ManifestoVisual? m;
        try
        {
            m = JsonSerializer.Deserialize<ManifestoVisual>(bytes);
        }
        catch (Exception e)
        {
            throw new ErroDoManifestoException("json inválido: " + e.Message);
        }
        if (m is null)
            throw new ErroDoManifestoException("manifesto vazio");
        if (m.ManifestSchemaVersion != 1)
            throw new ErroDoManifestoException($"esquema não suportado: {m.ManifestSchemaVersion} (suportado {1})");
        // The platform comparison is exact, so "Windows" with a capital fails.
        if (m.Platform != "windows")
            throw new ErroDoManifestoException("plataforma errada: " + m.Platform);
        if (m.Generation <= 0)
            throw new ErroDoManifestoException($"generation inválida: {m.Generation}");
        if (m.Artifacts.Count == 0)
            throw new ErroDoManifestoException("sem artefatos");
        if (string.IsNullOrEmpty(m.ModelSetId) || string.IsNullOrEmpty(m.EmbeddingSpaceId))
            throw new ErroDoManifestoException("model_set_id/embedding_space_id vazio");

        // Artifact ids must be unique and non-empty across the manifest, compared
        // case-sensitively.
        var ids = new HashSet<string>();
        foreach (var artefato in m.Artifacts)
        {
            if (string.IsNullOrEmpty(artefato.ArtifactId) || !ids.Add(artefato.ArtifactId))
                throw new ErroDoManifestoException("artifact_id vazio ou repetido: " + artefato.ArtifactId);
            // A directory name may contain neither kind of slash, so it stays a single path
            // segment.
            if (string.IsNullOrEmpty(artefato.DirectoryName) || artefato.DirectoryName.Contains('/') || artefato.DirectoryName.Contains('\\'))
                throw new ErroDoManifestoException("directory_name inválido em " + artefato.ArtifactId);
            if (artefato.Files.Count == 0)
                throw new ErroDoManifestoException(artefato.ArtifactId + " sem arquivos");

            // Relative paths only need to be unique within one artifact.
            var caminhos = new HashSet<string>();
            foreach (var arquivo in artefato.Files)
            {
                if (!arquivo.CaminhoEhSeguro() || !caminhos.Add(arquivo.RelativePath))
                    throw new ErroDoManifestoException("caminho inseguro ou repetido: " + arquivo.RelativePath);
                if (arquivo.SizeBytes <= 0)
                    throw new ErroDoManifestoException("size_bytes inválido em " + arquivo.RelativePath);
                if (!Uri.TryCreate(arquivo.Url, UriKind.Absolute, out var url) || url.Scheme != "https")
                    throw new ErroDoManifestoException("url não é https: " + arquivo.Url);
                // Lowercased only for the check, so upper-case hex passes; the stored value is
                // unchanged.
                var sha = arquivo.Sha256.ToLowerInvariant();
                if (sha.Length != 64 || !sha.All(Uri.IsHexDigit))
                    throw new ErroDoManifestoException("sha256 mal formado em " + arquivo.RelativePath);
            }

            // An artifact without its own embedding space inherits the manifest's; one that names
            // a different space is rejected.
            var espaco = artefato.EmbeddingSpaceId;
            if (espaco is not null && espaco != m.EmbeddingSpaceId)
                throw new ErroDoManifestoException($"espaço divergente em {artefato.ArtifactId}: {espaco} != {m.EmbeddingSpaceId}");
        }

        var minima = m.MinimumAppVersion;
        // Checked only when both the manifest and the caller supply a version.
        if (minima is not null && versaoDoApp is not null && CompararVersoes(versaoDoApp, minima) < 0)
            throw new ErroDoManifestoException("app " + versaoDoApp + " é mais velho que o exigido " + minima);

        return m;
    }

    /// <summary>Compara versões "a.b.c" numericamente; partes ausentes ou não numéricas valem 0.</summary>
    public static int CompararVersoes(string a, string b)
    {
        // Each dot-separated part parses as an int or counts as 0.
        static int[] P(string s) =>
            s.Split('.').Select(x => int.TryParse(x, out var h) ? h : 0).ToArray();

        var pa = P(a);
        var pb = P(b);
        // "1.10" against "1.9" gives 1; "1.2" against "1.2.0" gives 0; "1.2-beta" reads as 1.0, so
        // it is older than "1.1".
        for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
        {
            int x = i < pa.Length ? pa[i] : 0;
            int y = i < pb.Length ? pb[i] : 0;
            if (x != y) return x < y ? -1 : 1;
        }
        return 0;
    }
}
