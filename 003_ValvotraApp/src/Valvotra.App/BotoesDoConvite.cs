namespace Valvotra.App;

/// <summary>
/// Um botão do convite: o rótulo e se ele confirma ou recusa.
/// </summary>
internal readonly record struct BotaoDoConvite(string Texto, bool Confirma);

/// <summary>
/// Os botões do convite e a especificação deles.
/// </summary>
internal static class BotoesDoConvite
{
    /// <summary>
    /// A tabela dos botões, na ordem em que aparecem.
    /// </summary>
    internal static IReadOnlyList<BotaoDoConvite> Especificacao { get; } =
    [
        new BotaoDoConvite("Baixar e abrir", Confirma: true),
        new BotaoDoConvite("Cancelar", Confirma: false),
    ];

    /// <summary>
    /// Põe os botões da especificação na página e devolve o que confirma.
    /// </summary>
    internal static TaskDialogButton Montar(TaskDialogPage pagina)
    {
        var colecao = new TaskDialogButtonCollection();
        TaskDialogButton? botaoDeConfirmar = null;
        // Buttons are added in table order, which is the order they appear in.
        foreach (var (texto, confirma) in Especificacao)
        {
            var botao = new TaskDialogButton(texto, true, true) { AllowCloseDialog = true };
            colecao.Add(botao);
            if (confirma)
                botaoDeConfirmar = botao;
        }
        // Each call gives the page a new collection, replacing any buttons set on it before.
        pagina.Buttons = colecao;
        // Throws when no table entry confirms. When several entries confirm, the last one added is
        // returned.
        return botaoDeConfirmar ?? throw new InvalidOperationException("a especificação do convite ficou sem botão de confirmação");
    }
}
