/*
 * Defines fixed failure-point names as string constants, an array that gathers the non-empty ones,
 * and a clock whose time comes from a supplied function. Because the clock is injected, callers
 * can pin time to a fixed value or read Unix seconds in UTC.
 */
namespace Valvotra.Autorizacao;

/// <summary>
/// Pontos deterministicos de falha. Nomes fixos no lado que recebe</summary>
public static class PontoDeFalha
{
    public const string Nenhum = "";
    public const string AntesJournalTemporario = "antes-journal-temporario";
    public const string DuranteEscritaJournal = "durante-escrita-journal";
    public const string DepoisEscritaJournalAntesFlush = "depois-escrita-journal-antes-flush";
    public const string DepoisFlushJournalAntesRename = "depois-flush-journal-antes-rename";
    public const string DepoisRenameJournalAntesSync = "depois-rename-journal-antes-sync";
    public const string DuranteSyncJournal = "durante-sync-journal";
    public const string DepoisJournalDuravel = "depois-journal-duravel";
    public const string AntesTemporario = "antes-temporario";
    public const string DuranteEscrita = "durante-escrita";
    public const string DepoisEscritaAntesFlush = "depois-escrita-antes-flush";
    public const string DepoisFlushAntesRename = "depois-flush-antes-rename";
    public const string DepoisRename = "depois-rename";
    public const string DepoisRenameAntesSyncDiretorio = "depois-rename-antes-sync-diretorio";
    public const string DuranteSyncDiretorio = "durante-sync-diretorio";
    public const string DepoisSyncDiretorioAntesRetorno = "depois-sync-diretorio-antes-retorno";
    public const string AntesRemocaoJournal = "antes-remocao-journal";
    public const string DepoisRemocaoJournalAntesSync = "depois-remocao-journal-antes-sync";
    public const string DepoisLimpezaAntesRetorno = "depois-limpeza-antes-retorno";
    public const string AntesMensagem = "antes-mensagem";
    public const string DepoisRetornoDuravelAntesMensagem = "depois-retorno-duravel-antes-mensagem";
    public const string DepoisMensagemAntesEnvio = "depois-mensagem-antes-envio";

    public static readonly string[] Todos =
    [
        AntesJournalTemporario,
        DuranteEscritaJournal,
        DepoisEscritaJournalAntesFlush,
        DepoisFlushJournalAntesRename,
        DepoisRenameJournalAntesSync,
        DuranteSyncJournal,
        DepoisJournalDuravel,
        AntesTemporario,
        DuranteEscrita,
        DepoisEscritaAntesFlush,
        DepoisFlushAntesRename,
        DepoisRename,
        DepoisRenameAntesSyncDiretorio,
        DuranteSyncDiretorio,
        DepoisSyncDiretorioAntesRetorno,
        AntesRemocaoJournal,
        DepoisRemocaoJournalAntesSync,
        DepoisLimpezaAntesRetorno,
        AntesMensagem,
        DepoisRetornoDuravelAntesMensagem,
        DepoisMensagemAntesEnvio,
    ];
}

/// <summary>
/// Relogio injetavel.</summary>
public sealed class RelogioAut
{
    /// <summary>
    /// The function is stored, not its result, so each call to Agora computes the time again rather
    /// than reusing a value from construction.
    /// </summary>
    public RelogioAut(Func<long> agora) => Agora = agora;
    public Func<long> Agora { get; }

    /// <summary>
    /// Fixo captures t, so every call returns it unchanged: Fixo(100).Agora() gives 100 each time;
    /// Real, by contrast, builds a new instance on every access.
    /// </summary>
    public static RelogioAut Fixo(long t) => new(() => t);

    /// <summary>O do sistema</summary>
    public static RelogioAut Real => new(() => DateTimeOffset.UtcNow.ToUnixTimeSeconds());
}
