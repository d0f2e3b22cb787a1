/*
 * Builds and checks the test vectors for the valvotra-e2ee-v2 contract. Gerar takes each fixed
 * entry and makes fresh device keys for it. It derives the static key pair and seals a compressed
 * text with AES-GCM under an AAD specific to the case. It then repeats the seal with two ephemeral
 * P-256 keys and a new Sid, and stores every intermediate value as Base64 or UTF-8 in a Caso.
 * Conferir reads such an Arquivo back, rebuilds each key from the stored private bytes, recomputes
 * agreements, derivations, SAS and both openings, and throws ErroDoCofre at the first mismatch.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorsaNex.E2EE;

/// <summary>
/// Vetores de teste do contrato <c>valvotra-e2ee-v2</c> em estado bruto:
/// do acordo ECDH entre dois aparelhos à abertura do texto selado,
/// passando pela derivação K1/K2, pelo AAD, pelo SAS e pelas chaves de
/// sessão efêmeras.
///
/// Quem conferir o arquivo refaz cada byte (ECDH nos dois sentidos,
/// derivação, abertura com o AAD gravado, descompressão) e compara com o
/// que está gravado. Se outra implementação coincide ponto por ponto, as
/// duas seguem o mesmo contrato.
///
/// O arquivo carrega <b>chaves privadas de teste</b>, geradas a cada
/// execução; nenhuma identifica pessoa, instituição ou aparelho de verdade.
/// </summary>
public static class Vetores
{
    /// <summary>
    /// Conferir rejects any Arquivo whose protocol string is not exactly this value, before it
    /// looks at a single case.
    /// </summary>
    public const string Protocolo = "valvotra-e2ee-v2";

    // (nome, id A, época A, id B, época B, texto)
    private static readonly (string Nome, string IdA, uint EpA, string IdB, uint EpB, string Texto)[] Entradas =
    [
        ("basico", "11111111-1111-4111-8111-111111111111", 1, "22222222-2222-4222-8222-222222222222", 1, "contrato de aluguel"),
        ("epocas-diferentes", "11111111-1111-4111-8111-111111111111", 3, "22222222-2222-4222-8222-222222222222", 7, "nota fiscal de janeiro"),
        ("ordem-invertida", "ffffffff-ffff-4fff-8fff-ffffffffffff", 2, "00000000-0000-4000-8000-000000000000", 5, "acentua\u00e7\u00e3o: cora\u00e7\u00e3o, a\u00e7\u00e3o, Jos\u00e9"),
        ("carga-grande", "aaaaaaaa-aaaa-4aaa-8aaa-aaaaaaaaaaaa", 1, "bbbbbbbb-bbbb-4bbb-8bbb-bbbbbbbbbbbb", 1, ""),
    ];

    /// <summary>
    /// Gera o arquivo: chaves novas para cada caso, selagem com o AAD do
    /// caso e uma sessão efêmera completa sobre o mesmo par.
    /// </summary>
    public static Arquivo Gerar(string geradoPor)
    {
        var casos = new List<Caso>();
        // Each table entry yields one Caso, in table order. The ids, epochs and texts come from
        // the table, while every key, nonce and Sid is created anew on each call, so two runs
        // never produce the same file.
        foreach (var (nome, idA, epocaA, idB, epocaB, texto) in Entradas)
        {
            // "carga-grande" são quatrocentas cópias de um parágrafo.
            var claroTexto = nome == "carga-grande"
                ? string.Concat(Enumerable.Repeat("Relat\u00f3rio trimestral 2024 \u2014 p\u00e1gina ", 400))
                : texto;

            // A ChaveDeSoftware built with no arguments is new for every case. Its exportable
            // private bytes go into the file so that Conferir can rebuild the very same key.
            using var chaveA = new ChaveDeSoftware();
            using var chaveB = new ChaveDeSoftware();
            var materialA = new MaterialPublico(idA, chaveA.Publica, epocaA);
            var materialB = new MaterialPublico(idB, chaveB.Publica, epocaB);

            // Only A's side of the agreement is computed here. Conferir recomputes it in both
            // directions and requires both to equal this stored value.
            var segredo = chaveA.Acordo(materialB.Chave);
            // A's material is passed first, so ParaSelar is recorded as the A→B key and ParaAbrir
            // as the B→A key. Conferir repeats the call with B's material first for B's view.
            var chaves = Derivacao.Chaves(segredo, materialA, materialB);

            // The AAD carries the case name. Conferir later appends "!" to it and requires
            // authentication to fail.
            var aad = "valvotra-vetor|" + nome;
            // Twelve bytes is the standard AES-GCM nonce size. The nonce is random per case, and
            // each case also has its own key.
            var nonce = RandomNumberGenerator.GetBytes(12);
            // Compression comes before encryption, so the stored plaintext is the uncompressed
            // text, and an opener must decrypt first and decompress afterwards.
            var comprimido = Compressao.Comprimir(Encoding.UTF8.GetBytes(claroTexto));
            // The ciphertext and the 16-byte tag share one array, tag last. For example, a 30-byte
            // compressed body gives a 46-byte array, and Conferir splits it at Length - 16.
            var cifrado = new byte[comprimido.Length + 16];
            // The tag size of 16 here must match the 16 used when splitting and opening in
            // Conferir.
            using (var aes = new AesGcm(chaves.ParaSelar, 16))
                aes.Encrypt(nonce, comprimido, cifrado.AsSpan(0, comprimido.Length),
                    cifrado.AsSpan(comprimido.Length), Encoding.UTF8.GetBytes(aad));

            // ---- sessão: dois efêmeros P-256 e um Sid novo sobre o mesmo par.
            using var efemeroA = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
            using var efemeroB = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
            // ExportParameters(true) includes the private scalar D, which is stored so that the
            // verifier can rebuild each ephemeral key.
            var efemeroAPriv = efemeroA.ExportParameters(true).D;
            var efemeroBPriv = efemeroB.ExportParameters(true).D;
            // Q passes through Ponto.Fechar before storage. Conferir compares Efemero.Publica
            // against these bytes, so the two encodings must agree.
            var efemeroAPub = Ponto.Fechar(efemeroA.ExportParameters(false).Q);
            var efemeroBPub = Ponto.Fechar(efemeroB.ExportParameters(false).Q);
            // This is the raw ephemeral–ephemeral agreement computed from A's side. It is stored
            // as EeB64 and recomputed both ways in Conferir.
            var ee = efemeroA.DeriveRawSecretAgreement(efemeroB.PublicKey);
            var sid = ArmazemDeSessoes.NovoSid();
            // The session derivation takes the ephemeral secret ee together with the static
            // segredo, both materials in A-first order, and the Sid. Conferir checks that the
            // result differs from the static sealing key.
            var sessao = Derivacao.ChavesDeSessao(ee, segredo, materialA, materialB, sid);

            // The session plaintext and AAD differ from the static ones, and both include the case
            // name, so no two cases share an AAD.
            var claroSessao = "resposta selada na sess\u00e3o \u2014 " + nome;
            var aadSessao = "valvotra-vetor-sessao|" + nome;
            var nonceSessao = RandomNumberGenerator.GetBytes(12);
            var comprimidoSessao = Compressao.Comprimir(Encoding.UTF8.GetBytes(claroSessao));
            // This uses the same body-plus-16-byte-tag layout as the static ciphertext.
            var cifradoSessao = new byte[comprimidoSessao.Length + 16];
            using (var aes = new AesGcm(sessao.ParaSelar, 16))
                aes.Encrypt(nonceSessao, comprimidoSessao, cifradoSessao.AsSpan(0, comprimidoSessao.Length),
                    cifradoSessao.AsSpan(comprimidoSessao.Length), Encoding.UTF8.GetBytes(aadSessao));

            // Byte values are stored as Base64 and texts as plain UTF-8 strings. The SAS is
            // computed from the materials in A, B order, which is the order Conferir repeats.
            casos.Add(new Caso(
                Nome: nome,
                A: new Aparelho(idA, epocaA, Convert.ToBase64String(chaveA.PrivadaExportavel), Convert.ToBase64String(materialA.Chave)),
                B: new Aparelho(idB, epocaB, Convert.ToBase64String(chaveB.PrivadaExportavel), Convert.ToBase64String(materialB.Chave)),
                EcdhB64: Convert.ToBase64String(segredo),
                ChaveDeAParaBB64: Convert.ToBase64String(chaves.ParaSelar),
                ChaveDeBParaAB64: Convert.ToBase64String(chaves.ParaAbrir),
                Sas: Sas.Digitos(materialA, materialB),
                AadUtf8: aad,
                NonceB64: Convert.ToBase64String(nonce),
                ClaroUtf8: claroTexto,
                CifradoB64: Convert.ToBase64String(cifrado),
                Sid: sid,
                EfemeroAPrivB64: Convert.ToBase64String(efemeroAPriv),
                EfemeroAPubB64: Convert.ToBase64String(efemeroAPub),
                EfemeroBPrivB64: Convert.ToBase64String(efemeroBPriv),
                EfemeroBPubB64: Convert.ToBase64String(efemeroBPub),
                EeB64: Convert.ToBase64String(ee),
                SessaoDeAParaBB64: Convert.ToBase64String(sessao.ParaSelar),
                SessaoDeBParaAB64: Convert.ToBase64String(sessao.ParaAbrir),
                AadSessaoUtf8: aadSessao,
                NonceSessaoB64: Convert.ToBase64String(nonceSessao),
                ClaroSessaoUtf8: claroSessao,
                CifradoSessaoB64: Convert.ToBase64String(cifradoSessao)));
        }

        // The geradoPor label is written as given and Conferir never checks it.
        return new Arquivo(Protocolo, geradoPor, casos);
    }

    /// <summary>
    /// Refaz o contrato em bytes, comparando com o arquivo; lança na
    /// primeira divergência e devolve o que conferiu.
    /// </summary>
    public static IReadOnlyList<string> Conferir(Arquivo arquivo)
    {
        // A protocol mismatch throws before any case is examined, so a foreign file yields no
        // partial result.
        if (arquivo.Protocolo != Protocolo)
            throw new ErroDoCofre($"Protocolo {arquivo.Protocolo}; esperado {Protocolo}.");

        // Any failed check throws, so a returned list holds exactly one line per case in the file.
        var passou = new List<string>();
        foreach (var caso in arquivo.Casos)
        {
            // This local function captures caso, so every error message is prefixed with the name
            // of the case that failed.
            void Exigir(bool condicao, string oQue)
            {
                if (!condicao) throw new ErroDoCofre($"[{caso.Nome}] {oQue}");
            }

            var pubA = Convert.FromBase64String(caso.A.PublicaB64);
            var pubB = Convert.FromBase64String(caso.B.PublicaB64);

            // Each key is rebuilt from both the stored private bytes and the stored public bytes.
            // The next two checks confirm that the public key it reports equals the stored one.
            using var chaveA = new ChaveDeSoftware(Convert.FromBase64String(caso.A.PrivadaB64), pubA);
            using var chaveB = new ChaveDeSoftware(Convert.FromBase64String(caso.B.PrivadaB64), pubB);

            Exigir(chaveA.Publica.SequenceEqual(pubA), "a pública de A não corresponde à privada de A");
            Exigir(chaveB.Publica.SequenceEqual(pubB), "a pública de B não corresponde à privada de B");

            // ECDH nos DOIS sentidos: o acordo é simétrico, então isto prova
            // que o segredo é independente de quem o calculou.
            var segredoContraB = chaveA.Acordo(pubB);
            var segredoContraA = chaveB.Acordo(pubA);
            Exigir(segredoContraB.SequenceEqual(segredoContraA), "os dois sentidos da ECDH divergiram");
            // The two directions are already known to be equal here, so comparing one of them with
            // the stored Base64 value covers both.
            Exigir(Convert.ToBase64String(segredoContraB) == caso.EcdhB64, "segredo ECDH diferente do vetor");

            var materialA = new MaterialPublico(caso.A.Id, pubA, caso.A.Epoca);
            var materialB = new MaterialPublico(caso.B.Id, pubB, caso.B.Epoca);

            var chavesDeA = Derivacao.Chaves(segredoContraB, materialA, materialB);
            // B derives with its own material first, so its ParaAbrir must equal A's ParaSelar,
            // and the check on the line that tests that pairing enforces it.
            var chavesDeB = Derivacao.Chaves(segredoContraA, materialB, materialA);

            Exigir(Convert.ToBase64String(chavesDeA.ParaSelar) == caso.ChaveDeAParaBB64, "K(A→B) diferente do vetor");
            Exigir(Convert.ToBase64String(chavesDeA.ParaAbrir) == caso.ChaveDeBParaAB64, "K(B→A) diferente do vetor");
            // If the derivation ignored the order of the materials, both directions would get the
            // same key, and this check catches that.
            Exigir(!chavesDeA.ParaSelar.SequenceEqual(chavesDeA.ParaAbrir), "as duas chaves do par saíram IGUAIS");
            Exigir(chavesDeB.ParaAbrir.SequenceEqual(chavesDeA.ParaSelar), "B não abriria o que A sela");
            // The SAS is recomputed only in A, B order and compared as a string with the stored
            // digits.
            Exigir(Sas.Digitos(materialA, materialB) == caso.Sas, "SAS diferente do vetor");

            var nonce = Convert.FromBase64String(caso.NonceB64);
            var cifrado = Convert.FromBase64String(caso.CifradoB64);
            // The plaintext buffer is the ciphertext length minus the 16-byte tag. A stored
            // ciphertext shorter than 16 bytes would make this size negative and the allocation
            // would throw.
            var miolo = new byte[cifrado.Length - 16];
            // Opening with B's ParaAbrir rather than A's key proves the cross-direction chain. A
            // tag mismatch throws CryptographicException, which is not caught here and ends the
            // whole check.
            using (var aes = new AesGcm(chavesDeB.ParaAbrir, 16))
                aes.Decrypt(nonce, cifrado.AsSpan(0, miolo.Length), cifrado.AsSpan(miolo.Length),
                    miolo, Encoding.UTF8.GetBytes(caso.AadUtf8));
            // This reverses Gerar's order, decrypting first and decompressing afterwards.
            var abertura = Compressao.Descomprimir(miolo);

            Exigir(Encoding.UTF8.GetString(abertura) == caso.ClaroUtf8, "o texto aberto não bate com o do vetor");

            // Appending one character must make a correct GCM implementation reject the tag. The
            // output goes to a throwaway buffer.
            var aadAdulterada = Encoding.UTF8.GetBytes(caso.AadUtf8 + "!");
            var adulterou = false;
            try
            {
                using var aes = new AesGcm(chavesDeB.ParaAbrir, 16);
                aes.Decrypt(nonce, cifrado.AsSpan(0, miolo.Length), cifrado.AsSpan(miolo.Length),
                    new byte[miolo.Length], aadAdulterada);
            }
            catch (CryptographicException)
            {
                adulterou = true;
            }
            // If the tampered decryption succeeds, adulterou stays false and the case fails.
            Exigir(adulterou, "o AAD foi ignorado: abriu com cabeçalho adulterado");

            // ---- sessão: a MESMA conta sobre os efêmeros + Sid, que o
            // vetor traz explícitos.
            var efemeroAPub = Convert.FromBase64String(caso.EfemeroAPubB64);
            var efemeroBPub = Convert.FromBase64String(caso.EfemeroBPubB64);
            // The ephemeral keys are rebuilt the same way as the static ones, from the stored
            // private and public bytes, and the two checks that follow confirm their reported
            // public keys.
            using var efA = new Efemero(Convert.FromBase64String(caso.EfemeroAPrivB64), efemeroAPub);
            using var efB = new Efemero(Convert.FromBase64String(caso.EfemeroBPrivB64), efemeroBPub);
            Exigir(efA.Publica.SequenceEqual(efemeroAPub), "a pública efêmera de A não bate");
            Exigir(efB.Publica.SequenceEqual(efemeroBPub), "a pública efêmera de B não bate");

            // Each ephemeral key computes one agreement, against the other side's stored public
            // point.
            var eeContraB = efA.AcordoEDestruir(efemeroBPub);
            var eeContraA = efB.AcordoEDestruir(efemeroAPub);
            Exigir(eeContraB.SequenceEqual(eeContraA), "os dois sentidos da ECDH efêmera divergiram");
            Exigir(Convert.ToBase64String(eeContraB) == caso.EeB64, "segredo efêmero diferente do vetor");

            var sessaoDeA = Derivacao.ChavesDeSessao(eeContraB, segredoContraB, materialA, materialB, caso.Sid);
            // As in the static derivation, B's call swaps the materials but uses the same Sid,
            // since the Sid is shared by both sides.
            var sessaoDeB = Derivacao.ChavesDeSessao(eeContraA, segredoContraA, materialB, materialA, caso.Sid);

            Exigir(Convert.ToBase64String(sessaoDeA.ParaSelar) == caso.SessaoDeAParaBB64, "S(A→B) diferente do vetor");
            Exigir(Convert.ToBase64String(sessaoDeA.ParaAbrir) == caso.SessaoDeBParaAB64, "S(B→A) diferente do vetor");
            Exigir(!sessaoDeA.ParaSelar.SequenceEqual(sessaoDeA.ParaAbrir), "as duas chaves de sessão saíram IGUAIS");
            Exigir(sessaoDeB.ParaAbrir.SequenceEqual(sessaoDeA.ParaSelar), "B não abriria o que A sela na sessão");
            // Se a chave de sessão fosse a estática, o efêmero não teria
            // entrado na derivação.
            Exigir(!sessaoDeA.ParaSelar.SequenceEqual(chavesDeA.ParaSelar),
                "a chave de sessão saiu IGUAL à estática: o efêmero não entrou");

            var nonceSessao = Convert.FromBase64String(caso.NonceSessaoB64);
            var cifradoSessao = Convert.FromBase64String(caso.CifradoSessaoB64);
            // This splits the session ciphertext with the same 16-byte tag layout.
            var mioloSessao = new byte[cifradoSessao.Length - 16];
            // B's session ParaAbrir must open what A sealed with its session ParaSelar.
            using (var aes = new AesGcm(sessaoDeB.ParaAbrir, 16))
                aes.Decrypt(nonceSessao, cifradoSessao.AsSpan(0, mioloSessao.Length),
                    cifradoSessao.AsSpan(mioloSessao.Length), mioloSessao,
                    Encoding.UTF8.GetBytes(caso.AadSessaoUtf8));
            var aberturaSessao = Compressao.Descomprimir(mioloSessao);

            Exigir(Encoding.UTF8.GetString(aberturaSessao) == caso.ClaroSessaoUtf8,
                "o texto de sessão aberto não bate com o do vetor");

            var adulterouSessao = false;
            try
            {
                // This is the same one-character AAD tampering test, now applied at the session
                // level.
                using var aes = new AesGcm(sessaoDeB.ParaAbrir, 16);
                aes.Decrypt(nonceSessao, cifradoSessao.AsSpan(0, mioloSessao.Length),
                    cifradoSessao.AsSpan(mioloSessao.Length), new byte[mioloSessao.Length],
                    Encoding.UTF8.GetBytes(caso.AadSessaoUtf8 + "!"));
            }
            catch (CryptographicException)
            {
                adulterouSessao = true;
            }
            Exigir(adulterouSessao, "o AAD de sessão foi ignorado");

            // The byte counts are decompressed UTF-8 lengths, not character counts. In
            // "ordem-invertida", for example, each accented letter counts as two bytes.
            passou.Add($"\u2714 {caso.Nome}: ECDH, K1/K2, SAS {caso.Sas}, abriu {abertura.Length} B, " +
                       $"sessão {aberturaSessao.Length} B, AAD morde nos dois níveis");
        }

        return passou;
    }

    /// <summary>Um aparelho como os vetores o veem.</summary>
    public sealed record Aparelho(
        [property: JsonPropertyName("id")] string Id,
        [property: JsonPropertyName("epoca")] uint Epoca,
        [property: JsonPropertyName("privada_b64")] string PrivadaB64,
        [property: JsonPropertyName("publica_b64")] string PublicaB64);

    /// <summary>Um caso de teste completo: a cadeia inteira para uma carta.</summary>
    public sealed record Caso(
        [property: JsonPropertyName("nome")] string Nome,
        [property: JsonPropertyName("a")] Aparelho A,
        [property: JsonPropertyName("b")] Aparelho B,
        [property: JsonPropertyName("ecdh_b64")] string EcdhB64,
        [property: JsonPropertyName("k_a_para_b_b64")] string ChaveDeAParaBB64,
        [property: JsonPropertyName("k_b_para_a_b64")] string ChaveDeBParaAB64,
        [property: JsonPropertyName("sas")] string Sas,
        [property: JsonPropertyName("aad_utf8")] string AadUtf8,
        [property: JsonPropertyName("nonce_b64")] string NonceB64,
        [property: JsonPropertyName("claro_utf8")] string ClaroUtf8,
        [property: JsonPropertyName("cifrado_b64")] string CifradoB64,
        [property: JsonPropertyName("sid")] string Sid,
        [property: JsonPropertyName("efemero_a_priv_b64")] string EfemeroAPrivB64,
        [property: JsonPropertyName("efemero_a_pub_b64")] string EfemeroAPubB64,
        [property: JsonPropertyName("efemero_b_priv_b64")] string EfemeroBPrivB64,
        [property: JsonPropertyName("efemero_b_pub_b64")] string EfemeroBPubB64,
        [property: JsonPropertyName("ee_b64")] string EeB64,
        [property: JsonPropertyName("s_a_para_b_b64")] string SessaoDeAParaBB64,
        [property: JsonPropertyName("s_b_para_a_b64")] string SessaoDeBParaAB64,
        [property: JsonPropertyName("aad_sessao_utf8")] string AadSessaoUtf8,
        [property: JsonPropertyName("nonce_sessao_b64")] string NonceSessaoB64,
        [property: JsonPropertyName("claro_sessao_utf8")] string ClaroSessaoUtf8,
        [property: JsonPropertyName("cifrado_sessao_b64")] string CifradoSessaoB64);

    /// <summary>O arquivo inteiro.</summary>
    public sealed record Arquivo(
        [property: JsonPropertyName("protocolo")] string Protocolo,
        [property: JsonPropertyName("gerado_por")] string GeradoPor,
        [property: JsonPropertyName("casos")] IReadOnlyList<Caso> Casos);

    /// <summary>
    /// Indented output goes together with the JsonPropertyName attributes on the records, which
    /// give the snake_case field names of the file.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
}
