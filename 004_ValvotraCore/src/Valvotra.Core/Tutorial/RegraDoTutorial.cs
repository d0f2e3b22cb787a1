/*
 * Pure rules for the tutorial marker: how its text maps to states, how a first start is decided
 * from signs of earlier data, when the tutorial opens by itself, and when closing it marks it
 * seen. SinaisDeDadoAnterior and PartidaDoTutorial also render compact log lines.
 */
namespace Valvotra.Core.Tutorial;

internal readonly record struct SinaisDeDadoAnterior(
    bool SessaoGuardada,
    bool IdentidadeDoAparelho,
    bool IdentidadeE2ee,
    bool Livro,
    bool AparelhosDaConta,
    bool PreferenciasGravadas,
    bool LeituraIncerta)
{
    internal static SinaisDeDadoAnterior Nenhum { get; } = new(
        false, false, false, false, false, false, false);

    /// <summary>
    /// An uncertain read counts as data, so a failed scan leads to Existente.
    /// </summary>
    internal bool HouveDado =>
        SessaoGuardada || IdentidadeDoAparelho || IdentidadeE2ee ||
        Livro || AparelhosDaConta || PreferenciasGravadas || LeituraIncerta;

    internal string ParaDiario()
    {
        var achados = new System.Collections.Generic.List<string>();
        if (SessaoGuardada) { achados.Add("sessão"); }
        if (IdentidadeDoAparelho) { achados.Add("aparelho"); }
        if (IdentidadeE2ee) { achados.Add("e2ee"); }
        if (Livro) { achados.Add("livro"); }
        if (AparelhosDaConta) { achados.Add("aparelhos"); }
        if (PreferenciasGravadas) { achados.Add("preferências"); }
        if (LeituraIncerta) { achados.Add("leitura-incerta"); }
        // With only SessaoGuardada and IdentidadeE2ee set this gives "sessão,e2ee"; with none set
        // it gives "nenhum".
        return achados.Count == 0 ? "nenhum" : string.Join(",", achados);
    }
}

internal static class RegraDoTutorial
{
    internal const string TextoPendente = "pendente";

    internal const string TextoExistente = "existente";

    internal const string TextoVisto = "visto";

    /// <summary>
    /// The trimmed text is compared. Null means no file (Ausente), and anything unrecognised,
    /// including "visto", empty or damaged text, reads as Visto.
    /// </summary>
    internal static EstadoDaMarca Interpretar(string? conteudo) =>
        conteudo?.Trim() switch
        {
            TextoPendente => EstadoDaMarca.Pendente,
            TextoExistente => EstadoDaMarca.Existente,
            null => EstadoDaMarca.Ausente,
            _ => EstadoDaMarca.Visto
        };

    /// <summary>
    /// Ausente has no text and throws, since an absent marker is represented by having no file.
    /// </summary>
    internal static string Texto(EstadoDaMarca estado) =>
        estado switch
        {
            EstadoDaMarca.Pendente => TextoPendente,
            EstadoDaMarca.Existente => TextoExistente,
            EstadoDaMarca.Visto => TextoVisto,
            _ => throw new System.ArgumentOutOfRangeException(nameof(estado), estado, "ausente não se grava")
        };

    /// <summary>
    /// Returns null for any state other than Ausente, meaning the existing marker stands.
    /// </summary>
    internal static EstadoDaMarca? DecidirNaPartida(EstadoDaMarca atual, SinaisDeDadoAnterior sinais) =>
        atual == EstadoDaMarca.Ausente
            ? (sinais.HouveDado ? EstadoDaMarca.Existente : EstadoDaMarca.Pendente)
            : null;

    internal static bool ApresentaSozinho(EstadoDaMarca estado, bool telaPrincipalPronta) =>
        estado == EstadoDaMarca.Pendente && telaPrincipalPronta;

    internal static bool ApresentaManualmente(EstadoDaMarca estado) =>
        estado is EstadoDaMarca.Ausente or EstadoDaMarca.Pendente or EstadoDaMarca.Visto or EstadoDaMarca.Existente;

    /// <summary>
    /// Only an automatic showing that started from Pendente and ended Concluida or PuladaPorPressa
    /// returns Visto. Any other ending returns null and leaves Pendente in place, so
    /// ApresentaSozinho offers the tutorial again.
    /// </summary>
    internal static EstadoDaMarca? AoEncerrar(EstadoDaMarca atual, bool automatico, FimDoTutorial fim)
    {
        // Visto e Existente nunca muda; a tela manual não queima a marca.
        var cumpriuAutomatico =
            automatico && atual == EstadoDaMarca.Pendente &&
            fim is FimDoTutorial.Concluida or FimDoTutorial.PuladaPorPressa;

        return cumpriuAutomatico ? EstadoDaMarca.Visto : null;
    }
}

internal readonly record struct PartidaDoTutorial(
    EstadoDaMarca Estado,
    bool DecididaAgora,
    bool Gravou,
    SinaisDeDadoAnterior Sinais)
{
    internal string ParaDiario() => ParaDiario("TUTORIAL");

    /// <summary>
    /// For example "TUTORIAL na partida: marca=pendente (decidida agora · dado anterior: nenhum)".
    /// Estado must not be Ausente, since Texto throws for it.
    /// </summary>
    internal string ParaDiario(string rotulo) =>
        rotulo + " na partida: marca=" + RegraDoTutorial.Texto(Estado) +
        (DecididaAgora
            ? " (decidida agora · dado anterior: " + Sinais.ParaDiario() + (Gravou ? "" : " · NÃO GRAVOU") + ")"
            : " (já decidida)");
}
