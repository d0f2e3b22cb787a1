namespace Valvotra.Autorizacao;

/// <summary>
/// O armazem local do Autorizacao com escrita atomica e duravel, pelo
/// DiscoDoWAL.
///
/// Cada troca grava primeiro o `.journal` com a intencao e o texto novo,
/// depois o principal, e so' entao remove o `.journal` com sincronizacao do
/// diretorio. Quem recupera le o `.journal`, concilia o principal com a
/// imagem registrada e remove o `.journal`.
///
/// Convencao de ponto de falha: use um nome minusculo sem espaco, com hifen,
/// `<ponto>-<estagio>`; a string vazia desliga o ponto.
/// </summary>
public sealed partial class ArmazemComWAL<S> where S : class, IDocumentoDuravel<S>
{
    private readonly string _trava;

    public ArmazemComWAL(string caminho, string? falha = null)
    {
        Caminho = caminho;
        _trava = caminho + ".trava";
        PontoDeFalhaAtivo = Inerte(falha);
    }

    public string Caminho { get; }

    /// <summary>
    /// O ponto de falha ativo. Sempre a string vazia: a injecao de falhas
    /// fica inerte.
    /// </summary>
    public string PontoDeFalhaAtivo { get; }

    private static string Inerte(string? a) => "";

    /// <summary>
    /// Le o estado atual: se ha `journal`, a imagem que ele registra; senao,
    /// o principal.
    /// </summary>
    public S Ler()
    {
        // A journal means a change that may not have reached the main file yet, so its snapshot
        // wins over the main file.
        if (LerJournal() is (_, var principal)) return principal;
        return LerSomenteOPrincipal();
    }




    /// <summary>
    /// Arquivos temporarios orfaos: os vizinhos com o prefixo `{nome}.tmp.`.
    /// </summary>
    public List<string> Orfaos()
    {
        var dir = Path.GetDirectoryName(Caminho) ?? ".";
        var prefixo = Path.GetFileName(Caminho) + ".tmp.";
        // A missing directory means there are no orphans, not an error.
        if (!Directory.Exists(dir)) return new List<string>();
        return Directory.GetFiles(dir)
            .Select(Path.GetFileName)
            .Where(n => n is not null && n.StartsWith(prefixo, StringComparison.Ordinal))
            .Select(n => n!)
            .Order(StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Apaga os temporarios orfaos e devolve quantos apagou. Roda sem a trava;
    /// nunca apaga fora do prefixo confirmado por `Orfaos`.
    /// </summary>
    public int LimparOrfaos()
    {
        var dir = Path.GetDirectoryName(Caminho) ?? ".";
        var apagados = 0;
        foreach (var nome in Orfaos())
        {
            // A file that fails with IOException is skipped and not counted. Any other exception
            // stops the loop.
            try { File.Delete(Path.Combine(dir, nome)); apagados++; }
            catch (IOException) { }
        }
        return apagados;
    }

    // --- o `journal` --------------------------------------------------------

    public string CaminhoDoJournal => Caminho + ".journal";

    public bool HaJournal() => File.Exists(CaminhoDoJournal);

    /// <summary>
    /// O que esta no `journal`, ou nulo se nao ha. Leitura pura, sem a trava;
    /// um `journal` ilegivel vira recuperacao necessaria, sem silenciar.
    /// </summary>
    public (JournalAut, S)? LerJournal()
    {
        if (!File.Exists(CaminhoDoJournal)) return null;
        string texto;
        try { texto = File.ReadAllText(CaminhoDoJournal, System.Text.Encoding.UTF8); }
        catch (IOException) { throw new ErroContrato("recuperacao-necessaria", "journal ilegivel no disco"); }
        return JournalAut.Ler<S>(texto);
    }

    private bool RecuperarSobTrava()
    {
        // With no journal there is nothing to recover, so this returns false.
        if (LerJournal() is not (_, var vFutura)) return false;
        S? principal;
        // Any failure reading the main file counts as absent, so the journal's snapshot overwrites
        // it.
        try { principal = LerSomenteOPrincipal(); }
        catch { principal = null; }
        // The main file is rewritten only when its text differs. Either way the journal is
        // removed, so a second recovery finds no journal and returns false.
        if (principal is null || principal.Texto() != vFutura.Texto())
        {
            var renomeou = false;
            // This uses the point set whose names are all empty, so no injected failure can fire
            // during recovery.
            EscreverDuravel(vFutura.Texto(), Caminho, PontosDaEtapa.PrincipalSemInjecao, ref renomeou);
        }
        RemoverJournalDuravelmente();
        return true;
    }

    /// <summary>
    /// Recuperacao publica, sob a trava, para quem abre o armazem e quer
    /// consumir uma troca parada.
    /// </summary>
    public bool Recuperar()
    {
        using var _ = AdquirirTrava();
        return RecuperarSobTrava();
    }

    /// <summary>
    /// Remove o `journal` com sincronizacao do diretorio. Chamado so' depois
    /// da troca no principal ja estar duravel.
    /// </summary>
    private void RemoverJournalDuravelmente()
    {
        // The journal is deleted first and the directory synced after. A sync failure after the
        // delete is reported as undetermined durability, since the journal is already gone.
        Falhar("antes-remocao-journal");
        if (File.Exists(CaminhoDoJournal))
        {
            try { File.Delete(CaminhoDoJournal); }
            catch (IOException) { throw new ErroContrato("nao foi possivel remover o journal"); }
        }
        Falhar("depois-remocao-journal-antes-sync");
        // A remocao ja' aconteceu se chegou aqui. Se o diretorio nao confirma, o
        // journal sumiu mas a durabilidade fica indeterminada.
        if (!DiscoDoWAL.Atual.Diretorio(CaminhoDoJournal))
            throw new ErroContrato("durabilidade-indeterminada", "o journal foi removido e a sincronizacao do diretorio falhou");
    }

    // --- a trava -------------------------------------------------------------

    public sealed class ContextoDaTrava
    {
        /// <summary>
        /// SobTrava needs f to set this whenever it returns a state with different text. Otherwise
        /// it throws TransicaoIlegal.
        /// </summary>
        public IntencaoAut Intencao { get; set; }
    }

    private FileStream AdquirirTrava()
    {
        // This waits up to 30 s, retrying every 1 ms while another handle holds the lock file with
        // FileShare.None. Disposing the returned stream releases the lock.
        var limite = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            try
            {
                var dir = Path.GetDirectoryName(_trava);
                // The directory is created so the first lock in a new location does not fail.
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                return new FileStream(_trava, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException)
            {
                if (DateTime.UtcNow > limite) throw new ErroContrato("nao foi possivel adquirir a trava");
                Thread.Sleep(1);
            }
        }
    }

    // --- a troca ------------------------------------------------------------

    private void Commitar(S s, IntencaoAut intencao)
    {
        // The order matters: journal made durable, then the main file, then the journal removed. A
        // crash after the journal rename leaves the journal for Recuperar to replay.
        var vAtual = s.Texto();
        // Liga quando o rename do journal aconteceu; dai em diante o journal e'
        // a memoria duravel da troca.
        var journalDuravel = false;
        try
        {
            var jAnterior = new JournalAut(intencao, vAtual);
            EscreverDuravel(jAnterior.Texto(), CaminhoDoJournal, PontosDaEtapa.Journal, ref journalDuravel);
            Falhar("depois-journal-duravel");
            var renomeiaramLocal = false;
            EscreverDuravel(vAtual, Caminho, PontosDaEtapa.Principal, ref renomeiaramLocal);
            RemoverJournalDuravelmente();
            Falhar("depois-limpeza-antes-retorno");
        }
        catch (Exception ex)
        {
            // Depois do `journal` com rename confirmado, o `journal` e' a memoria
            // duravel da troca e vale sobre qualquer erro posterior. A categoria
            // de quem ja e' durabilidade indeterminada passa como esta.
            if (journalDuravel && ex is not ErroContrato { Categoria: "durabilidade-indeterminada" })
                throw new ErroContrato("durabilidade-indeterminada",
                    "falha depois de o journal ficar duravel");
            // Before the journal is durable the main file has not been touched, so the original
            // error passes through.
            throw;
        }
    }

    /// <summary>
    /// Os nomes dos pontos de falha de cada `EscreverDuravel` de uma troca, na
    /// ordem em que sao atravessados; a string vazia desliga o ponto.
    /// </summary>
    private sealed record PontosDaEtapa(
        string Antes, string DuranteEscrita, string DepoisEscritaAntesFlush,
        string DepoisFlushAntesRename, string DepoisRename,
        string DepoisRenameAntesSync, string DuranteSync,
        string DepoisSync, bool EhPrincipal)
    {
        public static readonly PontosDaEtapa Journal = new(
            Antes: "antes-journal-temporario",
            DuranteEscrita: "durante-escrita-journal",
            DepoisEscritaAntesFlush: "depois-escrita-journal-antes-flush",
            DepoisFlushAntesRename: "depois-flush-journal-antes-rename",
            DepoisRename: "",
            DepoisRenameAntesSync: "depois-rename-journal-antes-sync",
            DuranteSync: "durante-sync-journal",
            DepoisSync: "",
            EhPrincipal: false);
        public static readonly PontosDaEtapa Principal = new(
            Antes: "antes-temporario",
            DuranteEscrita: "durante-escrita",
            DepoisEscritaAntesFlush: "depois-escrita-antes-flush",
            DepoisFlushAntesRename: "depois-flush-antes-rename",
            DepoisRename: "depois-rename",
            DepoisRenameAntesSync: "depois-rename-antes-sync-diretorio",
            DuranteSync: "durante-sync-diretorio",
            DepoisSync: "depois-sync-diretorio-antes-retorno",
            EhPrincipal: true);
        public static readonly PontosDaEtapa PrincipalSemInjecao = new(
            Antes: "",
            DuranteEscrita: "",
            DepoisEscritaAntesFlush: "",
            DepoisFlushAntesRename: "",
            DepoisRename: "",
            DepoisRenameAntesSync: "",
            DuranteSync: "",
            DepoisSync: "",
            EhPrincipal: false);
    }

    private void EscreverDuravel(string texto, string destino, PontosDaEtapa pontos, ref bool renomeou)
    {
        // Atomico E duravel: tmp + flush do arquivo + replace + sync do diretorio.
        Falhar(pontos.Antes);
        // Example: destino "x.toml", process 4120 and random 0x1a2b give "x.toml.tmp.4120.1a2b".
        // The ".tmp." prefix is what Orfaos finds. CreateNew throws if the name already exists.
        var tmp = $"{destino}.tmp.{Environment.ProcessId}.{Random.Shared.Next():x}";
        var bytes = System.Text.Encoding.UTF8.GetBytes(texto);
        // So' liga quando o rename do destino aconteceu. Depois desse ponto o
        // que resta e' sincronizar o diretorio, e uma falha ali nao desfaz mais
        // nada.
        var fezRenameLocal = false;
        try
        {
            using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // So' durante-escrita-journal e durante-escrita escrevem os bytes
                // ate' a metade e quebram -- os demais falham no marco imediato,
                // sem mexer no arquivo.
                if (pontos.DuranteEscrita != "" && PontoDeFalhaAtivo == pontos.DuranteEscrita)
                {
                    // This writes half the bytes and flushes, leaving a partial temp file on disk.
                    fs.Write(bytes, 0, bytes.Length / 2);
                    fs.Flush();
                    throw new ErroContrato("falha-injetada", "falha durante a escrita do temporario");
                }
                fs.Write(bytes, 0, bytes.Length);
                Falhar(pontos.DepoisEscritaAntesFlush);
                if (!DiscoDoWAL.Atual.Arquivo(fs)) throw new ErroContrato("flush do temporario falhou");
            }
            Falhar(pontos.DepoisFlushAntesRename);
            var renomeouEsteRename = false;
            var (renomeouTemporario, diretorioSincronizado) =
                DiscoDoWAL.Atual.SubstituirDuravel(tmp, destino, () =>
                {
                    renomeouEsteRename = true;
                    fezRenameLocal = true;
                    Falhar(pontos.DepoisRename);
                    Falhar(pontos.DepoisRenameAntesSync);
                    Falhar(pontos.DuranteSync);
                });
            // The OR keeps the caller's flag true once any rename happened. It is never reset.
            renomeou |= renomeouEsteRename || renomeouTemporario;
            fezRenameLocal |= renomeouTemporario;
            if (!renomeouTemporario) throw new ErroContrato("rename falhou");
            // The rename has already happened here, so the error reports undetermined durability
            // rather than plain failure.
            if (!diretorioSincronizado)
                throw new ErroContrato("durabilidade-indeterminada",
                    "o rename aconteceu e a sincronizacao do diretorio falhou");
            Falhar(pontos.DepoisSync);
        }
        catch
        {
            // After a rename the temp file has become the destination, so it is deleted only when
            // no rename happened. The half-written file from the during-write point is kept as an
            // orphan. Delete errors are swallowed so the original exception is rethrown.
            renomeou |= fezRenameLocal;
            if (!fezRenameLocal && (pontos.DuranteEscrita == "" || PontoDeFalhaAtivo != pontos.DuranteEscrita))
            {
                try { if (File.Exists(tmp)) File.Delete(tmp); }
                catch (IOException) { }
            }
            throw;
        }
    }

    private void Falhar(string ponto)
    {
        // An empty name never fires, which is how a stage is switched off.
        if (PontoDeFalhaAtivo == ponto && ponto != "")
            throw new ErroContrato("falha-injetada", $"falha injetada em `{ponto}`");
    }
}
