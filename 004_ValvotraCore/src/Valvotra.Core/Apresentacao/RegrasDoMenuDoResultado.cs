namespace Valvotra.Core.Apresentacao;

/// <summary>
/// O alvo que o menu do ícone mira: a linha clicada numa lista de arquivos.
/// Puro, para o quadro das linhas ser testável sem abrir janela.
/// </summary>
internal sealed record AlvoDoMenu(
    string Identidade,
    LorsaNex.Ipc.ChaveDoItem? Remoto,
    string CaminhoLocal,
    string Titulo);

/// <summary>
/// O menu de uma linha com imagem, decidido sem Windows Forms: quais entradas ele
/// oferece e se cada uma está habilitada.
/// </summary>
internal readonly record struct OfertaDoMenu(
    bool Abre,
    bool SoEnvio,
    bool EnviarHabilitado,
    bool ImprimirAparece);

internal static class RegrasDoMenuDoResultado {
    /// <summary>
    /// O que pode ser decidido a partir do alvo: sem alvo nada abre; arquivo remoto abre,
    /// não é só envio, sempre habilita enviar e imprime quando imprimível; arquivo local
    /// habilita enviar e imprimir só quando tem caminho.
    /// </summary>
    internal static OfertaDoMenu Oferta(AlvoDoMenu alvo, bool imprimivel) {
        // With no row clicked nothing opens or sends, and the menu is treated as send-only.
        if (alvo is null) {
            return new OfertaDoMenu(false, true, false, false);
        }

        // A remote key wins over CaminhoLocal: a remote item that also has a local path follows
        // this branch.
        if (alvo.Remoto is { }) {
            return new OfertaDoMenu(true, false, true, imprimivel);
        }

        // A local item with an empty path still opens, but sending and printing stay off even when
        // it is printable.
        bool local = !string.IsNullOrEmpty(alvo.CaminhoLocal);
        return new OfertaDoMenu(true, true, local, local && imprimivel);
    }

    /// <summary>
    /// A linha de uma aba pela identidade do item, percorrida a cada uso: a ordem das
    /// linhas pode mudar, e um mapa guardado apontaria a linha errada.
    /// </summary>
    internal static int LinhaDaIdentidade(System.Collections.Generic.IReadOnlyList<string> identidades, string identidade) {
        if (string.IsNullOrEmpty(identidade)) {
            // Sem identidade não há item; -1 é a mesma saída de quando ela não está na lista.
            return -1;
        }

        for (int i = 0; i < identidades.Count; i++) {
            // The comparison is ordinal and case-sensitive, so "A.jpg" and "a.jpg" differ. With
            // duplicates, the first row wins.
            if (string.Equals(identidades[i], identidade, System.StringComparison.Ordinal)) {
                return i;
            }
        }

        return -1;
    }
}
