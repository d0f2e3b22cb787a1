namespace Valvotra.Autorizacao;

/// <summary>
/// Estado da tela de autorização deste aparelho na conta. As flags são
/// inseparáveis: publicadas juntas, a tela nunca exibe uma combinação que
/// não coexistiu. Produzido em UMA varredura.
/// </summary>
public sealed record EstadoDaTela(
    bool PodeIniciarBootstrap,
    bool SouAutorizado,
    bool TenhoLivro,
    bool PodeSolicitar,
    IReadOnlyList<SolicitacaoDeEntrada> Pendentes,
    string? Indisponivel,
    bool FuiRemovido = false,
    /// <summary>Chave pública presente na conta mas nunca
    /// aprovável pelo material local (valvotra_id divergente) — UI oferece
    /// a lixeira para limpar.</summary>
    IReadOnlyList<PedidoNaoAprovavel>? NaoAprovaveis = null,
    /// <summary>Quantos pedidos este respondedor já dispensou;
    /// a tela mostra o recurso de restaurar com o contador desde o primeiro.</summary>
    int Dispensados = 0,
    /// <summary>Existe aprovada na conta uma chave desta identidade em época
    /// menor que a local. O próprio aparelho pode publicar a correção, por
    /// pedido assinado.</summary>
    bool PrecisaAtualizarEpoca = false,
    /// <summary>O pedido deste aparelho já foi publicado e segue à espera de
    /// decisão.</summary>
    bool MeuPedidoPendente = false,
    /// <summary>2026-07-17: a chave deste aparelho mudou e ainda não foi
    /// aprovada; enquanto isso, a busca com os outros aparelhos fica
    /// bloqueada.</summary>
    bool ChaveAguardandoAprovacao = false,
    /// <summary>2026-07-21: não foi possível confirmar com o
    /// servidor se a conta já tem aparelhos. Uma conexão interrompida nunca
    /// vira "conta nova".</summary>
    bool PrimeiroPorConfirmar = false);

/// <summary>
/// Texto único da lâmpada, na ordem de prioridade dos estados.
/// </summary>
public static class MensagemDoEstado
{
    public const string Sincronizando = "Sincronizando…";

    /// <summary>
    /// Check order is the priority and the first match wins. Indisponivel masks every other flag,
    /// and SouAutorizado outranks PrimeiroPorConfirmar and bootstrap.
    /// </summary>
    public static string De(EstadoDaTela e)
    {
        // 2026-07-16: a fonte inalcançável não decide lugar nenhum, então a
        // indisponibilidade precisa falar antes do resto.
        if (e.Indisponivel is { } indisponivel)
            return $"{indisponivel} Nada foi decidido — tente de novo com rede.";

        // 2026-07-17: chave local ainda não aprovada — a busca fica de fora até a
        // aprovação por um aparelho já autorizado.
        if (e.ChaveAguardandoAprovacao)
            return e.MeuPedidoPendente
                ? "Pedido enviado. Assim que um aparelho já autorizado aprovar a chave nova, a busca entre eles volta a funcionar. Esta tela se atualiza sozinha."
                : "A chave deste PC mudou (por exemplo, depois de uma reinstalação) e ainda não foi aprovada. Até lá, a busca com os outros aparelhos não funciona.";

        // 2026-07-17: o mesmo caminho que a chave não aprovada oferece, para a epoch.
        if (e.SouAutorizado && e.PrecisaAtualizarEpoca && e.MeuPedidoPendente)
            return "Pedido de atualização enviado. Assim que um aparelho já autorizado aprovar, a busca entre eles volta a funcionar. Esta tela se atualiza sozinha.";

        // Comes after the pending epoch update. An authorized device that needs an epoch update
        // but has no pending request still lands here.
        if (e.SouAutorizado) return "Este PC está autorizado nesta conta.";

        // 2026-07-21: não autorizado e sem confirmação do servidor é
        // indisponibilidade, não conta nova.
        if (e.PrimeiroPorConfirmar && !e.FuiRemovido)
            return "Não foi possível confirmar com o servidor se esta conta já tem aparelhos. Nada foi decidido — o Valvotra tenta de novo sozinho.";

        // Comes after the unconfirmed-server check, so a non-removed device whose first-device
        // status is unconfirmed never sees the new-account text.
        if (e.PodeIniciarBootstrap)
            return "Esta conta ainda não tem livro de autorização. O primeiro aparelho da conta é autorizado automaticamente — esta tela se atualiza sozinha.";

        // Removal outranks the pending-request message, because the pending branch below also
        // requires not removed.
        if (e.PodeSolicitar && e.FuiRemovido)
            return "Este PC foi removido desta conta. Peça nova autorização e confirme num aparelho já autorizado.";

        // 2026-07-16: confirmada a publicação, o estado durável manda.
        if (e.PodeSolicitar && e.MeuPedidoPendente && !e.FuiRemovido)
            return "Aguardando autorização. O pedido já foi enviado e fica guardado até ser decidido: ele aparece em Aparelhos, em qualquer aparelho já autorizado, assim que o Valvotra estiver aberto nele. Quando for aprovado, este PC entra na conta e esta tela se atualiza sozinha.";

        // The remaining case: the device may request, has no pending request, and was not removed.
        if (e.PodeSolicitar)
            return "Pendente de autorização — este PC ainda não está autorizado nesta conta. Peça autorização e confirme num aparelho já autorizado.";

        // Fallback when no flag grants any action.
        return "Este PC ainda não está autorizado nesta conta, e por isso não pode autorizar outros.";
    }

    /// <summary>Com o resultado da ação recém tentada na frente —
    /// de outro modo a tela passava em silêncio.</summary>
    public static string De(EstadoDaTela e, string? ultimaAcao)
        => string.IsNullOrEmpty(ultimaAcao) ? De(e) : $"{ultimaAcao} — {De(e)}";
}
