namespace Valvotra.Autorizacao;

public static class MigracaoDoFormato
{
    public const string Verbo = "p3-migrar-formato";
    // Backup NOVO (.v1.bak): não regrava o que o rito v1 já copiou em .bak.
    public const string SufixoDoBackup = ".v1.bak";

    // Os resultados que o rito e o humano precisam distinguir. Em toda recusa
    // o livro CONTINUA no formato velho.
    public const string OkMigradoLocal = "ok-migrado-local";
    // Migrou a estrutura, mas a raiz ainda não foi fixada: livro JÁ novo,
    // âncora Provisoria, broadcast segue bloqueado até estabelecer.
    public const string OkMigradoProvisorio = "ok-migrado-provisorio";
    // Migrou E âncora fixada (Estabelecida).
    public const string OkMigradoEEstabelecido = "ok-migrado-e-estabelecido";
    public const string NadaAFazer = "nada-a-fazer";
    public const string RecusadoSemRaiz = "recusado-sem-raiz";
    public const string RecusadoSemAutoEndosso = "recusado-sem-auto-endosso";
    public const string RecusadoRaizAmbigua = "recusado-raiz-ambigua";
    // A leitura ou a gravação do livro falhou.
    public const string RecusadoFalhaDeGravacao = "recusado-falha-de-gravacao";
    public const string RecusadoBackupFalhou = "recusado-backup-falhou";
    // O commit falhou de um jeito que o banco não sabe dizer se ficou durável.
    // É um caso separado de recusado-recuperacao-necessaria.
    public const string DuravelIndeterminado = "duravel-indeterminado";
    // O livro precisa de recuperação antes de qualquer uso e CONTINUA no formato antigo.
    public const string RecusadoRecuperacaoNecessaria = "recusado-recuperacao-necessaria";

    // Efetiva: a migração terminou com a âncora estabelecida.
    public static bool Efetiva(string resultado) =>
        resultado == OkMigradoLocal || resultado == OkMigradoEEstabelecido;
    // Mexeu no disco, em qualquer grau — para o aviso de estado intermediário.
    public static bool Migrou(string resultado) =>
        resultado == OkMigradoLocal || resultado == OkMigradoProvisorio || resultado == OkMigradoEEstabelecido;

    // Estrutura + âncora + promoção de uma vez. Migrar sem fixar deixaria o
    // livro com a âncora provisória, e o `hello` seria aceito contra uma âncora
    // que não é a sua raiz.
    public static string MigrarEEstabelecer(AutoridadeDaConta autoridade, string contaId)
    {
        // A failure to read maps to the write-failure result, so the caller sees a refusal and the
        // book is left untouched.
        EstadoDoLivro inicial;
        try { inicial = autoridade.Armazem.Ler(); }
        catch { return RecusadoFalhaDeGravacao; }

        if (inicial.PrecisaMigracao)
        {
            // The root is "me" only when it equals this device's ValvotraId. That alone decides
            // whether a successful migration comes back local or provisional.
            string feita = Migrar(autoridade.Armazem, contaId, inicial.Raiz == autoridade.Eu.ValvotraId,
                                   autoridade.Armazem.Caminho);
            if (!Migrou(feita)) return feita;
            if (feita == OkMigradoLocal) return feita; // raiz própria → já Estabelecida
        }

        // The book is read again even when no migration ran. A book that an earlier run left
        // provisional can then still be promoted.
        EstadoDoLivro lido;
        try { lido = autoridade.Armazem.Ler(); }
        catch { return RecusadoFalhaDeGravacao; }

        if (EstadoDaAncoraTexto.Efetiva(lido.EstadoDaAncora)) return OkMigradoEEstabelecido;
        // Only a Provisoria anchor with a non-empty root is promoted here. Every other
        // non-effective state is reported as provisional.
        if (lido.EstadoDaAncora != EstadoDaAncora.Provisoria || lido.Raiz.Length == 0)
            return OkMigradoProvisorio;

        // The outcome of the promotion is judged by reading the book back, not by the call. If
        // that read fails, the result is provisional.
        autoridade.PromoverAncoraSeJaHaEndosso();
        try
        {
            return EstadoDaAncoraTexto.Efetiva(autoridade.Armazem.Ler().EstadoDaAncora)
                ? OkMigradoEEstabelecido
                : OkMigradoProvisorio;
        }
        catch { return OkMigradoProvisorio; }
    }

    // Migra o formato do livro para a âncora fixada.
    //
    // A raiz no formato antigo se identifica por assinar o auto-endosso
    // `raiz == autorizador == solicitado`.
    public static string Migrar(ArmazemComWAL<EstadoDoLivro> armazem, string contaId, bool euSouARaiz, string caminho)
    {
        try
        {
            // O backup e a intenção nascem sob a trava, junto com a migração.
            return armazem.SobTrava((s, ctx) =>
            {
                // These checks use the state seen under the lock, not the earlier read. Returning
                // s unchanged means nothing is written.
                if (!s.PrecisaMigracao) return (s, NadaAFazer);
                if (s.Raiz.Length == 0) return (s, RecusadoSemRaiz);

                // As chaves pelas quais o livro assina por si — conjunto porque a
                // equivocação conta por chave.
                HashSet<string> raizes = new();
                foreach (EventoP3 e in s.Eventos.Values)
                {
                    if (ConfiancaP3.EstruturalmenteValido(e, contaId)
                                && e.AutorizadorId == s.Raiz && e.SolicitadoId == s.Raiz
                                && e.Decisao == DecisaoP3.Autorizar)
                    {
                        // Keys are collected as a set. Two self-endorsements with the same key
                        // count once, and two different keys for the same root are ambiguous.
                        raizes.Add(e.AutorizadorPkAssinatura);
                    }
                }
                if (raizes.Count == 0) return (s, RecusadoSemAutoEndosso);
                if (raizes.Count > 1) return (s, RecusadoRaizAmbigua);
                // The backup is made before the intention and the commit. If it fails, the
                // unchanged state comes back and the book stays in the old format.
                if (!CopiarOriginal(caminho)) return (s, RecusadoBackupFalhou);

                // Antes do commit é registrada a intenção; se o processo cair no
                // meio, o replay compara o estado final com o prometido.
                ctx.Intencao = new IntencaoAut(s.Raiz, Verbo);
                return (s.MigrarParaAncoraFixada(contaId, euSouARaiz),
                        // Raiz que não é a deste aparelho fica provisória até a
                        // âncora ser promovida.
                        euSouARaiz ? OkMigradoLocal : OkMigradoProvisorio);
            });
        }
        catch (ErroContrato e)
        {
            // Only these two categories get their own results. Any other contract error is
            // reported as a write failure.
            return e.Categoria switch
            {
                "recuperacao-necessaria" => RecusadoRecuperacaoNecessaria,
                "durabilidade-indeterminada" => DuravelIndeterminado,
                _ => RecusadoFalhaDeGravacao,
            };
        }
        catch { return RecusadoFalhaDeGravacao; }
    }

    // O backup antes da primeira escrita. Um backup já existente nunca é
    // sobrescrito, e um backup que não ficou DURÁVEL conta como falha.
    public static bool CopiarOriginal(string caminho)
    {
        // Um .v1.bak que é DIRETÓRIO não é backup: falha.
        string bak = caminho + SufixoDoBackup;
        bool criado = false, ok = false;
        try
        {
            // A directory at the backup path makes the copy fail, so a directory is never taken
            // for a finished backup.
            if (System.IO.Directory.Exists(bak)) return false;
            // Já feito — o rito repete, e o backup já feito nunca é sobrescrito.
            if (System.IO.File.Exists(bak)) return true;
            if (!System.IO.File.Exists(caminho)) return false;
            byte[] bytes = System.IO.File.ReadAllBytes(caminho);
            // CreateNew throws if the file appeared after the Exists check. The catch then returns
            // false and the existing file is left alone.
            using (System.IO.FileStream f = new(bak, System.IO.FileMode.CreateNew,
                                                System.IO.FileAccess.Write))
            {
                // This is set only after this call created the file, so finally never deletes a
                // backup it did not create.
                criado = true;
                f.Write(bytes, 0, bytes.Length);
                f.Flush(flushToDisk: true);
                // Se a durabilidade do arquivo não for confirmada, o backup
                // não foi feito.
                if (!DiscoDoWAL.Atual.Arquivo(f)) return false;
            }
            DiscoDoWAL.Atual.Diretorio(System.IO.Path.GetDirectoryName(bak) ?? ".");
            // The backup counts only if it exists with exactly the length that was read.
            ok = System.IO.File.Exists(bak) && new System.IO.FileInfo(bak).Length == bytes.Length;
            return ok;
        }
        catch { return false; }
        // O backup parcial ou não durável que este rito criou sai, para a repetição não o tomar por feito.
        finally { if (criado && !ok) RemoverParcial(bak); }
    }

    private static void RemoverParcial(string bak)
    {
        try { System.IO.File.Delete(bak); }
        catch { }
    }
}
