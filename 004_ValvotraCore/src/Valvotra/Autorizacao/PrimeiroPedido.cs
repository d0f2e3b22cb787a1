namespace Valvotra.Autorizacao;

/// <summary>
/// Decisão do PRIMEIRO pedido da lâmpada — pura, para que
/// cada ramo seja visível ao teste.
/// </summary>
public static class PrimeiroPedido
{
    public const string Publicado = "publicado";
    /// <summary>
    /// 2026-07-17: a confirmação é LEITURA da fonte, nunca um eco da resposta.
    /// </summary>
    public const string PublicadoSemConfirmacao = "publicado-sem-confirmacao";
    public const string PedidoEquivalenteExistente = "pedido-equivalente-existente";
    public const string ColisaoDeRequestId = "colisao-de-request-id";
    public const string AutorizadoNoLivroLocal = "autorizado-no-livro-local";
    public const string LapidadoNoLivroLocal = "negado-ou-removido-no-livro-local";
    /// <summary>
    /// Os ramos de resolução pós-sincronização — autorizado e
    /// lapidado CONSULTAM o livro atualizado.
    /// </summary>
    public const string AutorizadoAposSincronizar = "autorizado-apos-sincronizar";
    public const string LapidadoAposSincronizar = "negado-ou-removido-apos-sincronizar";
    public const string SemLivro = "sem-livro";
    public const string RaizNaoValidada = "raiz-nao-validada";
    public const string MaterialIncoerente = "material-incoerente";
    /// <summary>
    /// 2026-07-16: a época não pôde ser obtida da fonte.
    /// </summary>
    public const string EpocaIndisponivel = "epoca-indisponivel";
    /// <summary>
    /// The same text as the code RecadoDoLivro.Para maps to "no server response"; renaming it
    /// changes that mapping.
    /// </summary>
    public const string Indisponivel = "indisponivel";
    /// <summary>Sem material de delegação publicado.</summary>
    public const string SemMaterialPublicado = "sem-material-publicado";
    /// <summary>2026-07-16: sem chave de assinatura NÃO existe
    /// identidade.</summary>
    public const string SemChaveDeAssinatura = "sem-chave-de-assinatura";
    public const string EmAndamento = "em-andamento";
    public const string APublicar = "a-publicar";

    /// <summary>
    /// As ramificações na ordem da lâmpada. <paramref name="aposSincronizar"/>
    /// escolhe os ramos de autorizado e lapidado pós-sincronização.
    /// </summary>
    public static string Avaliar(
        IdentidadeDaConta eu, string raiz, bool raizValidada,
        IReadOnlyDictionary<string, FixacaoDaConta> fixacoes,
        IReadOnlySet<ChaveDaLapide> lapides,
        CartaoDoAparelho cartao,
        IEnumerable<SolicitacaoDeEntrada> pedidos, string contaId,
        bool aposSincronizar)
    {
        // An empty root is checked before validation, so a missing ledger reports SemLivro even
        // when raizValidada is false.
        if (raiz.Length == 0) return SemLivro;
        // Raiz confiada no processo é a autoridade da decisão.
        if (!raizValidada) return RaizNaoValidada;
        // The fixation check runs before the tombstone check, so an identity that has both a
        // fixation and a tombstone is reported as authorized.
        if (fixacoes.ContainsKey(eu.ValvotraId))
            return aposSincronizar ? AutorizadoAposSincronizar : AutorizadoNoLivroLocal;
        if (lapides.Any(l => l.ValvotraId == eu.ValvotraId))
            return aposSincronizar ? LapidadoAposSincronizar : LapidadoNoLivroLocal;
        // Material coherence is checked only after the local-ledger lookups, so an identity
        // already decided locally gets that decision whatever its material.
        if (!eu.MaterialCoerente()) return MaterialIncoerente;
        // Only when no equivalent valid request exists for this account and card does the decision
        // fall through to APublicar.
        if (IdDoPedido.EquivalenteValido(pedidos, contaId, cartao) is not null)
            return PedidoEquivalenteExistente;
        return APublicar;
    }
}
