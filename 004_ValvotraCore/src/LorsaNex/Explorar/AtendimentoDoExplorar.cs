namespace LorsaNex.Explorar;

/// <summary>
/// Atende a tela do Explorar: aplica <c>favoritar</c>/<c>desfavoritar</c> a uma chave ou
/// consulta o índice para a seção pedida.
/// </summary>
internal static class AtendimentoDoExplorar
{
    /// <summary>
    /// Entrada a partir do corpo cru do pedido; um pedido que não se normaliza é recusado.
    /// </summary>
    internal static RespostaDeExplorar Responder(ReadOnlySpan<byte> corpo, string caminhoDoIndice, CancellationToken ct = default)
    {
        var normalizado = NormalizacaoDoExplorar.Pedido(corpo);
        return normalizado.Pedido is { } p
            ? Responder(p, caminhoDoIndice, ct)
            : RespostaDeExplorar.Falha("invalido", "pedido recusado");
    }

    /// <summary>
    /// O mesmo atendimento para um pedido já normalizado.
    /// </summary>
    internal static RespostaDeExplorar Responder(PedidoNormalizado pedido, string caminhoDoIndice, CancellationToken ct = default)
    {
        var arquivoDeFavoritos = FavoritosDoExplorar.CaminhoAoLadoDe(caminhoDoIndice);

        if (pedido.Acao is { } acao && pedido.Chave is { } chave)
        {
            if (ConsultaDoExplorar.Item(caminhoDoIndice, arquivoDeFavoritos, chave) is null)
            {
                return RespostaDeExplorar.Falha("nao-encontrado", null);
            }
            FavoritosDoExplorar.Definir(arquivoDeFavoritos, chave, acao == "favoritar");

            // O item é lido de novo para voltar já com o estado salvo.
            return ConsultaDoExplorar.Item(caminhoDoIndice, arquivoDeFavoritos, chave) is { } atualizado
                ? new RespostaDeExplorar("ok", [atualizado], false, null, false, null)
                : RespostaDeExplorar.Falha("nao-encontrado", null);
        }

        // Antes de listar os favoritos, remove os que já não existem no índice.
        if (pedido.Secao == "favoritos")
        {
            FavoritosDoExplorar.Podar(arquivoDeFavoritos,
                chaves => ConsultaDoExplorar.Existentes(caminhoDoIndice, chaves));
        }

        return ConsultaDoExplorar.Consultar(caminhoDoIndice, arquivoDeFavoritos, pedido, ct);
    }
}
