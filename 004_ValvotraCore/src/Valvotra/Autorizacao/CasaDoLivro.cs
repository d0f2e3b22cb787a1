namespace Valvotra.Autorizacao;

/// <summary>
/// Onde mora o livro de cada conta neste aparelho: um arquivo por conta na
/// pasta de dados locais do Valvotra. Janela e Agent abrem o mesmo arquivo.
/// </summary>
public static class CasaDoLivro
{
    /// <summary>O diário de quem abre o livro (janela ou Agent); nulo, cala.</summary>
    public static Action<string>? Diario { get; set; }

    public static string PastaPadrao() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valvotra", "livro");

    /// <summary>O armazém do livro da conta, ou nulo sem conta (ou com um id que não serve de nome).</summary>
    public static ArmazemComWAL<EstadoDoLivro>? AbrirDaContaOuNulo(string? userId, string? pasta = null)
    {
        if (string.IsNullOrWhiteSpace(userId) || userId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || userId.Contains(".."))
            return null;
        var dir = pasta ?? PastaPadrao();
        try { Directory.CreateDirectory(dir); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Diario?.Invoke("livro: pasta indisponivel (" + e.GetType().Name + ")");
            return null;
        }
        return new ArmazemComWAL<EstadoDoLivro>(Path.Combine(dir, userId + ".livro"));
    }

    /// <summary>
    /// As fixações em vigor no livro da conta, com a mesma pré-condição da
    /// autoridade (âncora efetiva, sem migração pendente); vazio em qualquer falha.
    /// </summary>
    public static Dictionary<string, FixacaoDaConta> FixacoesOuNenhuma(string? userId, string? pasta = null)
    {
        if (AbrirDaContaOuNulo(userId, pasta) is not { } armazem) return new();
        try
        {
            var s = armazem.Ler();
            if (!EstadoDaAncoraTexto.Efetiva(s.EstadoDaAncora) || s.PrecisaMigracao) return new();
            return s.FixacoesDaConta;
        }
        catch (Exception e)
        {
            Diario?.Invoke("livro: leitura falhou (" + TipoDoErro.Nomear(e) + ")");
            return new();
        }
    }

    /// <summary>Mudou quem está fixado, em que época ou com que chaves.</summary>
    public static bool FixacoesDiferentes(
        IReadOnlyDictionary<string, FixacaoDaConta> a, IReadOnlyDictionary<string, FixacaoDaConta> b)
    {
        if (a.Count != b.Count) return true;
        foreach (var (id, f) in a)
        {
            if (!b.TryGetValue(id, out var g)) return true;
            if (f.Epoca != g.Epoca || f.ChaveDeAcordo != g.ChaveDeAcordo || f.ChaveDeAssinatura != g.ChaveDeAssinatura)
                return true;
        }
        return false;
    }
}
