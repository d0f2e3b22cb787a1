namespace Valvotra.Core.Apresentacao;

/// <summary>
/// O filtro da janela dos recebidos e a regra da quantia que acende no ícone: o que conta no
/// aviso é o mesmo que aparece quando a janela mostra só os não visualizados.
/// </summary>
internal static class FiltroDosRecebidos {
    /// <summary>
    /// TextoDeVazio picks this text only from the filter flag. An empty filtered list means no
    /// entry counts in the badge, whatever other items exist.
    /// </summary>
    internal const string VazioNaoVisualizados = "Nenhum arquivo não visualizado.";

    /// <summary>
    /// With the filter off, an empty list means there are no items at all.
    /// </summary>
    internal const string VazioTodos = "Nenhum arquivo recebido ainda.";

    internal const string TemporarioNestaSessao = "Temporário nesta sessão";

    /// <summary>
    /// Conta no aviso a entrada que chegou por envio (origem "envio") e ainda não foi visualizada.
    /// </summary>
    internal static bool ContaNoBadge(LorsaNex.Ipc.AgentRecebidoItem i) =>
        i.Origem == "envio" && !i.Visualizado;

    /// <summary>
    /// A lista que as abas mostram: todos os itens, ou só os que contam no aviso.
    /// </summary>
    internal static IReadOnlyList<LorsaNex.Ipc.AgentRecebidoItem> Aplicar(
        IEnumerable<LorsaNex.Ipc.AgentRecebidoItem> itens, bool soNaoVisualizados) =>
        !soNaoVisualizados ? [.. itens] : [.. itens.Where(ContaNoBadge)];

    /// <summary>Quando nada aparece, o texto diz o porquê: caixa vazia, ou todas vistas.</summary>
    internal static string TextoDeVazio(bool soNaoVisualizados) =>
        soNaoVisualizados ? VazioNaoVisualizados : VazioTodos;
}
