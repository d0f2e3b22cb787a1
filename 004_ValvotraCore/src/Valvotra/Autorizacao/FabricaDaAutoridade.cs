namespace Valvotra.Autorizacao;

// O único lugar que sabe abrir a autoridade JÁ no formato certo. A migração
// (e a fixação da âncora) roda ANTES de a autoridade ser devolvida: ninguém
// a usa enquanto o livro ainda está no formato velho ou com a âncora provisória
// que poderia ser promovida.
public static class FabricaDaAutoridade
{
    public static AutoridadeDaConta Abrir(
        ArmazemComWAL<EstadoDoLivro> armazem, IdentidadeDaConta eu, string contaId,
        RelogioAut relogio = null)
    {
        // Discards the migration result; callers that need to know whether migration happened or
        // was impossible use the overload with `migracao`.
        return Abrir(armazem, eu, contaId, out _, relogio);
    }

    // O contrato completo de migração: devolve em `migracao` se migrou agora,
    // já estava migrado ou foi impossível (sem raiz, sem auto-endosso, várias raízes).
    public static AutoridadeDaConta Abrir(
        ArmazemComWAL<EstadoDoLivro> armazem, IdentidadeDaConta eu, string contaId,
        out string migracao, RelogioAut relogio = null)
    {
        // A null clock means the real one; tests pass their own.
        AutoridadeDaConta autoridade = new(armazem, eu, contaId, relogio ?? RelogioAut.Real);
        // Runs before the return, so no caller ever holds an authority whose ledger has not been
        // through migration.
        migracao = MigracaoDoFormato.MigrarEEstabelecer(autoridade, contaId);
        return autoridade;
    }
}
