/*
 * Downloads, verifies and activates numbered generations of model artifacts under one root folder.
 * AtualizarAsync gets the manifest through the provider and checks its envelope against the
 * keyring. It asks EstadoDosModelos whether the offered generation may be taken and checks the
 * embedding space. Each missing artifact is downloaded into temporarios/montagem-g{N}-{id}, its
 * size and SHA-256 are checked, and it is moved into g{N}. Acceptance is recorded, and lower
 * generations and temporaries are deleted, only after every missing artifact has been promoted. A
 * failure throws before those steps, so older generation folders and the recorded state stay as
 * they were.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Valvotra.Core.Visual;

/// <summary>
/// Baixa, confere e ativa a geração de modelos que está em uso.
///
/// Os artefatos ficam em <c>g{geração}/</c>. Cada artefato é montado numa pasta
/// temporária, conferido e então movido para a pasta da geração; as gerações
/// anteriores só são removidas depois que tudo o que foi pedido ficou íntegro.
/// </summary>
public sealed class GerenciadorDeModelosVisuais
{
    private readonly IProvedorDeModeloVisual _provedor;
    private readonly string _raiz;   // .../ModelosVisuais
    private readonly ChaveiroDeModelos _chaveiro;
    private readonly EstadoDosModelos _estado;
    private readonly string? _versaoDoApp;

    public GerenciadorDeModelosVisuais(
        IProvedorDeModeloVisual provedor, string raiz, ChaveiroDeModelos? chaveiro = null,
        string? versaoDoApp = null)
    {
        _provedor = provedor;
        _raiz = raiz;
        // Creates the root and the staging folder. EstadoDosModelos is then opened on the same
        // root, so its JSON file sits beside the g{N} folders and not inside any of them.
        Directory.CreateDirectory(_raiz);
        Directory.CreateDirectory(Temporarios);
        _chaveiro = chaveiro ?? ChaveiroDeModelos.DoApp;
        _estado = new EstadoDosModelos(_raiz);
        _versaoDoApp = versaoDoApp;
    }

    public static string RaizPadrao()
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Valvotra", "ModelosVisuais");

    public string Temporarios => Path.Combine(_raiz, "temporarios");
    /// <summary>
    /// Generation folders are named "g" plus the number, for example g3. LimparGeracoesAnterioresA
    /// and RemoverTudo find them by this prefix and parse the rest of the name.
    /// </summary>
    public string PastaDaGeracao(int g) => Path.Combine(_raiz, "g" + g);
    public string CaminhoDoArtefato(int g, string diretorio) => Path.Combine(PastaDaGeracao(g), diretorio);
    public bool ArtefatoEstaInstalado(int g, string diretorio)
    {
        var c = CaminhoDoArtefato(g, diretorio);
        // An artifact can be activated either as a single file or as a directory, so both checks
        // are needed.
        return Directory.Exists(c) || File.Exists(c);
    }

    public int GeracaoAceita(string conjunto) => _estado.GeracaoAceita(conjunto);

    /// <summary>Caminho do artefato da geração atual, ou <c>null</c> se não está instalado.</summary>
    public string? CaminhoLocal(string diretorio, string conjunto)
    {
        var g = _estado.GeracaoAceita(conjunto);
        // Generation 0 means nothing has been accepted for the set yet, so null is returned
        // without touching the disk.
        return g > 0 && ArtefatoEstaInstalado(g, diretorio) ? CaminhoDoArtefato(g, diretorio) : null;
    }

    /// <summary>Dependências canônicas por artefato. text_encoder sempre arrasta o tokenizer.</summary>
    public static IReadOnlyList<string> Dependencias(string artefato)
        => artefato switch
        {
            "text_encoder" => ["tokenizer", "text_encoder"],
            _ => [artefato],
        };

    public async Task<ManifestoVisual> ManifestoConfiavelAsync(CancellationToken ct)
    {
        var env = await _provedor.BytesDoEnvelopeAsync(ct);
        // The envelope is verified against the keyring before anything is parsed. The app version
        // goes to Ler.
        var bytes = VerificadorDeManifesto.BytesVerificados(env, _chaveiro);
        return VerificadorDeManifesto.Ler(bytes, _versaoDoApp);
    }

    /// <summary>Sinônimo de <see cref="AtualizarAsync"/> com o nome visto na instalação sob demanda.</summary>
    public Task<ResultadoDaAtualizacao> GarantirArtefatoAsync(
        string artefato, string? espacoDoIndice, Action<string, double>? progresso = null,
        CancellationToken ct = default)
        => AtualizarAsync(Dependencias(artefato), espacoDoIndice, progresso, ct);

    /// <summary>
    /// Transição identificada por geração.
    /// </summary>
    public async Task<ResultadoDaAtualizacao> AtualizarAsync(
        IReadOnlyList<string> desejados, string? espacoDoIndice,
        Action<string, double>? progresso = null, CancellationToken ct = default)
    {
        var m = await ManifestoConfiavelAsync(ct);

        // JaEstaNessaGeracao is not a refusal. It falls through, so missing artifacts of the
        // current generation can still be installed on demand.
        var v = _estado.Avaliar(m.ModelSetId, m.Generation);
        if (v == EstadoDosModelos.Veredito.RecusarPorDowngrade)
            return new(TipoDoResultado.RecusadoPorDowngrade, 0, Array.Empty<string>(),
                GeracaoOfertada: m.Generation, GeracaoAceita: _estado.GeracaoAceita(m.ModelSetId));

        // When espacoDoIndice is null, the embedding-space check is skipped.
        if (espacoDoIndice is not null && espacoDoIndice != m.EmbeddingSpaceId)
            return new(TipoDoResultado.RecusadoPorEspaco, 0, Array.Empty<string>(),
                GeracaoOfertada: 0, GeracaoAceita: 0,
                EspacoDoManifesto: m.EmbeddingSpaceId, EspacoDoIndice: espacoDoIndice);

        // Ids that the manifest does not list also count as missing. The loop then throws
        // "artefato ausente" for them.
        var faltando = desejados.Where(id =>
        {
            var a = m.Artefato(id);
            return a is null || !ArtefatoEstaInstalado(m.Generation, a.DirectoryName);
        }).ToList();

        // Even when nothing is missing, acceptance is recorded again. This refreshes AceitoEm and
        // records the generation if its folder was already on disk.
        if (faltando.Count == 0)
        {
            _estado.RegistrarAceitacao(m);
            return new(TipoDoResultado.JaEstavaEmDia, m.Generation, Array.Empty<string>());
        }

        var promovidos = new List<string>();
        foreach (var id in faltando)
        {
            ct.ThrowIfCancellationRequested();
            var artefato = m.Artefato(id) ?? throw new ErroDoDownloadException("artefato ausente: " + id);
            // The staging name is unique per generation and id. Leftovers from an interrupted
            // attempt are deleted first.
            var montagem = Path.Combine(Temporarios, $"montagem-g{m.Generation}-{id}");
            if (Directory.Exists(montagem)) Directory.Delete(montagem, recursive: true);
            Directory.CreateDirectory(montagem);

            try
            {
                for (int i = 0; i < artefato.Files.Count; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    var arq = artefato.Files[i];
                    // Every relative path is checked before it goes into Path.Combine under the
                    // staging folder.
                    if (!arq.CaminhoEhSeguro()) throw new ErroDoManifestoException("caminho inseguro: " + arq.RelativePath);
                    // Manifest paths use '/', so they are converted to the local separator.
                    var fsRel = arq.RelativePath.Replace('/', Path.DirectorySeparatorChar);
                    var destino = Path.Combine(montagem, fsRel);
                    var indice = i;
                    // Overall progress for the artifact. For example, with 4 files, the second
                    // file half done gives (1 + 0.5) / 4 = 0.375.
                    await _provedor.BaixarParaAsync(arq, destino, p =>
                        progresso?.Invoke(id, (indice + p) / artefato.Files.Count), ct);
                    // A size or hash mismatch throws into the catch below, before the next file is
                    // downloaded.
                    Conferir(destino, arq.SizeBytes, arq.Sha256);
                }
            }
            catch
            {
                // The staging folder is removed and the original exception is rethrown. Nothing
                // has been moved into g{N} for this artifact.
                try { if (Directory.Exists(montagem)) Directory.Delete(montagem, true); } catch { }
                throw;
            }

            // Ativação: a geração em que o artefato vive é a do manifesto.
            var destinoFinal = CaminhoDoArtefato(m.Generation, artefato.DirectoryName);
            Directory.CreateDirectory(PastaDaGeracao(m.Generation));
            try
            {
                // A single-file artifact whose only path equals DirectoryName is moved as a file
                // to g{N}/{DirectoryName}, and the empty staging folder is deleted. Any other
                // artifact has its whole staging folder renamed to that destination.
                if (artefato.Files.Count == 1 && artefato.Files[0].RelativePath == artefato.DirectoryName)
                {
                    if (File.Exists(destinoFinal)) File.Delete(destinoFinal);
                    File.Move(Path.Combine(montagem, artefato.DirectoryName), destinoFinal);
                    Directory.Delete(montagem, recursive: true);
                }
                else
                {
                    // A montagem fica sob a mesma raiz, então Directory.Move é um rename.
                    if (Directory.Exists(destinoFinal)) Directory.Delete(destinoFinal, true);
                    // Any existing copy at the destination was deleted just above, because
                    // Directory.Move fails if the target exists.
                    Directory.Move(montagem, destinoFinal);
                }
            }
            catch (Exception e)
            {
                try { if (Directory.Exists(montagem)) Directory.Delete(montagem, true); } catch { }
                // Activation errors are wrapped so callers see only ErroDoDownloadException here.
                throw new ErroDoDownloadException("falha na ativação de " + id, e);
            }
            promovidos.Add(id);
        }

        // O estado local e a limpeza só vêm depois que tudo o que foi desejado ficou
        // íntegro. Erro no meio preserva a geração anterior.
        _estado.RegistrarAceitacao(m);
        // Runs only after the new generation is recorded, so the state never points to a deleted
        // folder.
        LimparGeracoesAnterioresA(m.Generation);
        LimparTemporarios();
        return new(TipoDoResultado.Atualizado, m.Generation, promovidos);
    }

    /// <summary>SHA-256 calculado em streaming e comparado em ordinal. Divergência lança.</summary>
    public static void Conferir(string arquivo, long tamanho, string sha256)
    {
        // Size is checked first, so a file of the wrong length is rejected without hashing it.
        // Both hashes are compared in lowercase hex.
        var real = new FileInfo(arquivo).Length;
        if (real != tamanho) throw new ErroDoDownloadException(
            $"tamanho divergente: esperado {tamanho}, recebido {real}");
        if (!string.Equals(ShaStreaming(arquivo), sha256.ToLowerInvariant(), StringComparison.Ordinal))
            throw new ErroDoDownloadException("sha256 divergente em " + Path.GetFileName(arquivo));
    }

    public static string ShaStreaming(string caminho)
    {
        using var sha = SHA256.Create();
        // ComputeHash reads the stream, so the file is never loaded whole.
        using var fs = File.OpenRead(caminho);
        return Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();
    }

    /// <summary>Remove gerações abaixo da manter. (Chamado só após a atualização bem-sucedida.)</summary>
    public IReadOnlyList<int> LimparGeracoesAnterioresA(int manter)
    {
        var removidas = new List<int>();
        foreach (var dir in Directory.EnumerateDirectories(_raiz))
        {
            var nome = Path.GetFileName(dir);
            // A folder such as "g2" is deleted when manter is 3. Names that do not parse, such as
            // "temporarios", are skipped. Delete failures are swallowed, so a locked folder stays
            // and is not listed.
            if (nome.StartsWith('g') && int.TryParse(nome.AsSpan(1), out var g) && g < manter)
            {
                try { Directory.Delete(dir, recursive: true); removidas.Add(g); } catch { }
            }
        }
        removidas.Sort();
        return removidas;
    }

    /// <summary>Remove gerações, temporários e o estado do conjunto.</summary>
    public (IReadOnlyList<int> Removidas, IReadOnlyList<string> CheiosEmUso)
        RemoverTudo(string conjunto)
    {
        var removidas = new List<int>();
        var emUso = new List<string>();
        foreach (var dir in Directory.EnumerateDirectories(_raiz))
        {
            var nome = Path.GetFileName(dir);
            if (!nome.StartsWith('g') || !int.TryParse(nome.AsSpan(1), out var g)) continue;
            // Only IOException and UnauthorizedAccessException mark a folder as in use. Any other
            // exception propagates.
            try { Directory.Delete(dir, recursive: true); removidas.Add(g); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { emUso.Add(dir); }
        }
        removidas.Sort();
        LimparTemporarios();
        // The set's state is forgotten only when every generation folder was deleted. After a
        // partial removal the accepted generation stays recorded.
        if (emUso.Count == 0) _estado.Esquecer(conjunto);
        return (removidas, emUso);
    }

    public void LimparTemporarios()
    {
        if (!Directory.Exists(Temporarios)) return;
        // Best effort: entries that cannot be deleted are left for a later call.
        foreach (var d in Directory.EnumerateDirectories(Temporarios)) { try { Directory.Delete(d, true); } catch { } }
        foreach (var f in Directory.EnumerateFiles(Temporarios)) { try { File.Delete(f); } catch { } }
    }
}
