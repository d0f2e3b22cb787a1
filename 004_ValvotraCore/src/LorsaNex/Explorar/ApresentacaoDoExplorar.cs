namespace LorsaNex.Explorar;

/// <summary>
/// Textos e decisões de apresentação do Explorar.
/// </summary>
internal static class ApresentacaoDoExplorar
{
    // Estes são os nomes dos campos e os textos do próprio atendimento.
    internal const string Filtro = "Tipo";
    internal const string TodosOsTipos = "Todos os tipos";
    internal const string Vazio = "Nada por aqui.";
    internal const string Aguardando = "Aguardando…";
    internal const string Preparando = "Preparando…";
    internal const string Recebido = "Recebido";
    internal const string Abrir = "Abrir";
    internal const string Fechar = "Fechar";
    internal const string EscolhaDestinos = "Escolha para onde enviar:";
    internal const string CadaUm = "Cada aparelho recebe por conta própria; cancelar um não afeta os outros.";

    // Plural e singular, porque 1 item nunca deve aparecer como "1 itens".
    internal static string Itens(int n) => n == 1 ? "1 item" : $"{n} itens";

    internal static string De(string nome) => "De " + nome;

    /// <summary>
    /// É a mesma <see cref="Recebido"/> de antes, com o que se sabe do arquivo anexado;
    /// sem nada anexado é exatamente a que havia.
    /// </summary>
    internal static string RecebidoCom(string tamanho, string velocidade, string tempo)
    {
        // Null or empty parts are dropped, so ("2 MB", "", "3 s") gives "Recebido · 2 MB · 3 s".
        var partes = new[] { tamanho, velocidade, tempo }
            .Where(p => !string.IsNullOrEmpty(p))
            .ToArray();
        // With no parts left, the result is the plain Recebido text, so the older text stays
        // unchanged.
        return partes.Length == 0 ? Recebido : Recebido + " · " + string.Join(" · ", partes);
    }

    /// <summary>
    /// Garante o prefixo de insucesso uma única vez.
    /// </summary>
    internal static string Falhou(string frase) =>
        frase.StartsWith("Falhou: ", StringComparison.Ordinal) ? frase : "Falhou: " + frase;

    /// <summary>
    /// Diz se a seção aceita o filtro de tipo; em <em>Pastas</em>, só com a raiz escolhida.
    /// </summary>
    internal static bool AceitaFiltroDeTipo(string secao, string? tipoDaTela, string? raiz) =>
        secao switch
        {
            "recentes" or "arquivos" or "favoritos" => tipoDaTela is null,
            "pastas" => raiz is not null,
            _ => false,
        };

    /// <summary>
    /// Onde fica um item, com a raiz e a pasta, fora da seção <em>Pastas</em>.
    /// Mostrar apenas o nome deixava nomes iguais em pastas distintas indistinguíveis.
    /// </summary>
    internal static string? OndeFica(string? raiz, string? pasta, bool dentroDePastas)
    {
        // Leading and trailing slashes are trimmed, so a null or "/" folder shows no location.
        var depois = (pasta ?? "").Trim('/');
        if (depois.Length == 0 || dentroDePastas)
        {
            return null;
        }
        // With raiz "Docs" and pasta "/fotos/" this gives "Docs › fotos"; without a root only the
        // folder is shown.
        return string.IsNullOrEmpty(raiz) ? depois : raiz! + " › " + depois;
    }
}
