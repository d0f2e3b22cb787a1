namespace LorsaNex.Ipc;

/// <summary>
/// O pedido de permissão para baixar do iCloud, em um lugar só para os três sistemas.
///
/// Aqui ficam o texto, o título, os botões e a condição do pedido, e as janelas dependem daqui.
///
/// O texto de ecrã fala em “aparelho de origem” porque o aparelho que tem a foto nem sempre é o que está desenhando
/// a janela, e quem chama não repete a frase.
/// </summary>
internal static class ConviteDoICloud
{
    internal const string Pergunta = "Esta foto está no iCloud. O Valvotra precisa baixá-la no aparelho de origem para abri-la.";

    internal const string Titulo = "Foto no iCloud";

    internal const string Baixar = "Baixar e abrir";

    internal const string Desistir = "Cancelar";

    internal const string NaoDeu = "Não foi possível baixar esta foto do iCloud.";

    /// <summary>
    /// A condição que abre a janela.
    ///
    /// `tentativaJaAutorizada` separa o primeiro toque do retorno gravado: sem isso, a espera do iCloud reabriria o
    /// mesmo convite a cada repintura.
    /// </summary>
    internal static bool DevePerguntar(string? estado, bool tentativaJaAutorizada)
    {
        return estado == "so-na-nuvem" && !tentativaJaAutorizada;
    }
}
