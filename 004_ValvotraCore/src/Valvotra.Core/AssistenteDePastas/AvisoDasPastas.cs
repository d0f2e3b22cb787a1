/*
 * Builds one combined warning about problem folders from a list of (id, state) pairs, and decides
 * whether that warning should still show after a dismissal. AvisoDasPastas.De keeps the first
 * entry for each id and collects the entries that are not Ok. It turns the count for each state
 * into up to three text lines and records a signature of id:state keys for the problem folders.
 * DispensaDoAvisoDasPastas keeps a copy of the signature when the warning is dismissed. Mostra
 * then hides a later warning only while every key in its signature is in that copy.
 */
namespace Valvotra.Core.AssistenteDePastas;

internal sealed class AvisoDasPastas
{
    /// <summary>
    /// Shared empty warning: it has no lines, so Vazio is true and Aparece returns false whatever
    /// dismissal set it gets.
    /// </summary>
    internal static readonly AvisoDasPastas Nenhum = new(
        Array.Empty<string>(),
        AcaoDoAvisoDasPastas.Nenhuma,
        null,
        new HashSet<string>(StringComparer.Ordinal));

    private AvisoDasPastas(
        IReadOnlyList<string> linhas,
        AcaoDoAvisoDasPastas acao,
        string? pastaParaEscolher,
        IReadOnlySet<string> assinatura)
    {
        Linhas = linhas;
        Acao = acao;
        PastaParaEscolher = pastaParaEscolher;
        Assinatura = assinatura;
    }

    internal IReadOnlyList<string> Linhas { get; }

    internal AcaoDoAvisoDasPastas Acao { get; }

    internal string? PastaParaEscolher { get; }

    internal IReadOnlySet<string> Assinatura { get; }

    internal bool Vazio => Linhas.Count == 0;

    internal string? Botao => Acao switch
    {
        AcaoDoAvisoDasPastas.EscolherDeNovo => "Escolher de novo",
        AcaoDoAvisoDasPastas.VerEmPastas => "Ver em Pastas",
        _ => null,
    };

    internal static string ChaveDaAssinatura(string id, EstadoDaPasta estado) => $"{id}:{estado}";

    internal static AvisoDasPastas De(IEnumerable<(string Id, EstadoDaPasta Estado)> pastas)
    {
        var vistas = new HashSet<string>(StringComparer.Ordinal);
        var fora = new List<(string Id, EstadoDaPasta Estado)>();
        foreach (var (id, estado) in pastas)
        {
            // Add runs for every entry, so the first pair for an id decides its state; a later
            // duplicate is dropped even when the first one was Ok.
            if (vistas.Add(id) && estado != EstadoDaPasta.Ok)
            {
                fora.Add((id, estado));
            }
        }

        if (fora.Count == 0)
        {
            return Nenhum;
        }

        var semPermissao = fora.Count(p => p.Estado == EstadoDaPasta.SemPermissao);
        var naoEncontrada = fora.Count(p => p.Estado == EstadoDaPasta.NaoEncontrada);
        var indisponivel = fora.Count(p => p.Estado == EstadoDaPasta.Indisponivel);

        // Lines keep a fixed order (permission, not found, unavailable), with one line for each
        // state present.
        var linhas = new List<string>(3);
        if (semPermissao > 0)
        {
            linhas.Add(TextosDoAssistente.FaixaSemAutorizacao(semPermissao));
        }

        if (naoEncontrada > 0)
        {
            linhas.Add(TextosDoAssistente.FaixaNaoEncontrada(naoEncontrada));
        }

        if (indisponivel > 0)
        {
            linhas.Add(TextosDoAssistente.FaixaIndisponivel(indisponivel));
        }

        // Only a single problem folder in SemPermissao gets EscolherDeNovo with its id; one
        // NaoEncontrada folder, or two SemPermissao folders, get VerEmPastas with no folder.
        var unico = fora.Count == 1 && fora[0].Estado == EstadoDaPasta.SemPermissao;
        var assinatura = new HashSet<string>(
            fora.Select(p => ChaveDaAssinatura(p.Id, p.Estado)),
            StringComparer.Ordinal);
        if (!unico)
        {
            return new AvisoDasPastas(
                linhas,
                AcaoDoAvisoDasPastas.VerEmPastas,
                null,
                assinatura);
        }

        return new AvisoDasPastas(
            linhas,
            AcaoDoAvisoDasPastas.EscolherDeNovo,
            fora[0].Id,
            assinatura);
    }

    /// <summary>
    /// Subset test: a dismissal of {a:SemPermissao, b:NaoEncontrada} hides a warning signed
    /// {a:SemPermissao}, but {a:SemPermissao, c:Indisponivel}, or a new state for a, shows it
    /// again.
    /// </summary>
    internal bool Aparece(IReadOnlySet<string>? dispensadaCom)
        => !Vazio && (dispensadaCom is null || !Assinatura.IsSubsetOf(dispensadaCom));
}

internal sealed class DispensaDoAvisoDasPastas
{
    internal IReadOnlySet<string>? DispensadaCom => _dispensadaCom;

    private HashSet<string>? _dispensadaCom;

    /// <summary>
    /// Replaces any earlier dismissal; before the first call the stored set is null, so every
    /// non-empty warning shows.
    /// </summary>
    internal void Dispensar(AvisoDasPastas aviso)
        => _dispensadaCom = new HashSet<string>(aviso.Assinatura, StringComparer.Ordinal);

    internal bool Mostra(AvisoDasPastas aviso) => aviso.Aparece(_dispensadaCom);
}
