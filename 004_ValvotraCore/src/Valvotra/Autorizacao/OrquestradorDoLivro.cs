namespace Valvotra.Autorizacao;

/// <summary>
/// O livro da conta junto com a caixa postal: recolhe e ingere os eventos,
/// decide pela <see cref="AutoridadeDaConta"/> e deposita na caixa o evento
/// assinado que a decisão gravou. A autoridade decide; a caixa só transporta.
/// </summary>
public sealed class OrquestradorDoLivro
{
    /// <summary>O sufixo de quem decidiu mas não conseguiu enviar; a próxima sincronização reenvia.</summary>
    public const string AindaNaoEnviado = " · ainda não enviado aos outros aparelhos; será reenviado na próxima sincronização: ";
    public const string AtualizacaoEmDia = "atualizacao-em-dia";

    private readonly AutoridadeDaConta _autoridade;
    private readonly ICaixaPostal _caixa;

    public OrquestradorDoLivro(AutoridadeDaConta autoridade, ICaixaPostal caixa, string contaId, string userId)
    {
        _autoridade = autoridade;
        _caixa = caixa;
        ContaId = contaId;
        UserId = userId;
    }

    public string ContaId { get; }
    public string UserId { get; }
    public string? NomeParaApresentar { get; init; }
    public ArquivoDaApresentacao? Apresentacao { get; init; }
    public string PapelDaSincronizacao { get; init; } = "janela";

    /// <summary>A chave deste aparelho está fixada na época e com as chaves atuais.</summary>
    public static bool ChaveAtualAprovada(FixacaoDaConta? fixacao, IdentidadeDaConta eu) =>
        fixacao is not null && fixacao.ValvotraId == eu.ValvotraId && fixacao.Epoca >= eu.Epoca
        && fixacao.ChaveDeAssinatura == eu.PkAssinaturaB64() && fixacao.ChaveDeAcordo == eu.PkAcordoB64();

    /// <summary>O primeiro aparelho da conta cria a raiz, se a conta ainda não tem livro.</summary>
    public Task<PrimeiroAparelhoAutomatico.Resultado> EntrarComoPrimeiroSeForAsync(
        PublicacaoDaAncora publicacao, Func<string?> tokenAgora, bool registradoNaConta, CancellationToken t = default) =>
        PrimeiroAparelhoAutomatico.ExecutarAsync(
            new PrimeiroAparelhoAutomatico.PortaDoLivro(_autoridade, _caixa, publicacao, ContaId, UserId, tokenAgora),
            registradoNaConta, t);

    /// <summary>Recolhe os eventos da conta e os ingere no livro local, sem reenviar os meus.</summary>
    public async Task<EstadoDaTela> SincronizarSemRepublicarAsync(CancellationToken t = default)
    {
        List<EventoP3> eventos;
        List<SolicitacaoDeEntrada> pedidos;
        try
        {
            eventos = await _caixa.RecolherEventosAsync(ContaId, t).ConfigureAwait(false);
            pedidos = await _caixa.RecolherPedidosAsync(ContaId, t).ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return Tela([], "Não foi possível falar com o servidor (" + TipoDoErro.Nomear(e) + ").");
        }
        if (eventos.Count > 0) _autoridade.Ingerir(eventos);
        AdotarOuPromoverAncora();
        return Tela(pedidos, null);
    }

    /// <summary>
    /// Sem raiz local, adota provisória a âncora única que veio da conta (o pedido de entrada precisa dela);
    /// provisória, promove-a assim que o livro recebido já me endossa.
    /// </summary>
    private void AdotarOuPromoverAncora()
    {
        if (_autoridade.Raiz().Length == 0)
        {
            var ancoras = _autoridade.Eventos().Values
                .Where(e => e.RequestId == "raiz" && e.AutorizadorId == e.SolicitadoId && e.Decisao == DecisaoP3.Autorizar)
                .Select(e => e.AutorizadorId).Distinct().ToList();
            if (ancoras.Count == 1) _autoridade.AdotarAncoraNaoVerificada(ancoras[0]);
        }
        if (_autoridade.EstadoDaAncoraAgora() == EstadoDaAncora.Provisoria) _autoridade.PromoverAncoraSeJaHaEndosso();
    }

    private EstadoDaTela Tela(List<SolicitacaoDeEntrada> pedidos, string? indisponivel)
    {
        var eu = _autoridade.Eu;
        var fixacoes = _autoridade.FixacoesDaConta();
        var souAutorizado = fixacoes.ContainsKey(eu.ValvotraId);
        var temLivro = _autoridade.Raiz().Length != 0;
        var eventos = _autoridade.Eventos().Values;
        // Pendente: pedido íntegro desta conta, de outro aparelho, ainda sem decisão no livro.
        var pendentes = pedidos
            .Where(p => p.ContaId == ContaId && p.Cartao.ValvotraId != eu.ValvotraId && p.AutoassinaturaConfere())
            .Where(p => !eventos.Any(e => e.RequestId == p.RequestId))
            .Where(p => !(fixacoes.TryGetValue(p.Cartao.ValvotraId, out var f) && f.Epoca >= p.Cartao.Epoca))
            .GroupBy(p => p.RequestId).Select(g => g.First())
            .ToList();
        var meuPendente = pedidos.Any(p => p.Cartao.ValvotraId == eu.ValvotraId && p.Cartao.PkAssinatura == eu.PkAssinaturaB64()
            && !eventos.Any(e => e.RequestId == p.RequestId));
        var fixado = fixacoes.GetValueOrDefault(eu.ValvotraId);
        return new EstadoDaTela(
            PodeIniciarBootstrap: !temLivro && _autoridade.ArmazemVirgem(),
            SouAutorizado: souAutorizado,
            TenhoLivro: temLivro,
            PodeSolicitar: !souAutorizado && temLivro,
            Pendentes: souAutorizado ? pendentes : [],
            Indisponivel: indisponivel,
            FuiRemovido: _autoridade.FuiLapidado() && !souAutorizado,
            PrecisaAtualizarEpoca: fixado is not null && fixado.Epoca < eu.Epoca,
            MeuPedidoPendente: meuPendente,
            ChaveAguardandoAprovacao: fixado is not null && !ChaveAtualAprovada(fixado, eu));
    }

    /// <summary>Pede entrada na conta, se o livro ainda não decidiu sobre este aparelho.</summary>
    public async Task<string> GarantirPrimeiroPedidoAsync(CancellationToken t = default)
    {
        var tela = await SincronizarSemRepublicarAsync(t).ConfigureAwait(false);
        if (tela.Indisponivel is not null) return PrimeiroPedido.Indisponivel;
        var eu = _autoridade.Eu;
        var s = _autoridade.Armazem.Ler();
        var (_, lapides) = ConfiancaP3.ReconstruirComLapides(s.Raiz, s.RaizPkAssinatura, s.Eventos.Values, ContaId);
        CartaoDoAparelho cartao;
        try { cartao = _autoridade.CartaoParaNovoPedido(); }
        catch (ErroContrato) { return PrimeiroPedido.EpocaIndisponivel; }
        List<SolicitacaoDeEntrada> pedidos;
        try { pedidos = await _caixa.RecolherPedidosAsync(ContaId, t).ConfigureAwait(false); }
        catch (Exception e) when (e is not OperationCanceledException) { return PrimeiroPedido.Indisponivel; }
        // A âncora provisória foi adotada por ser a única da conta: vale para pedir, não para confiar.
        var avaliado = PrimeiroPedido.Avaliar(eu, s.Raiz,
            EstadoDaAncoraTexto.Efetiva(s.EstadoDaAncora) || s.EstadoDaAncora == EstadoDaAncora.Provisoria,
            s.FixacoesDaConta, lapides, cartao, pedidos, ContaId, aposSincronizar: true);
        if (avaliado != PrimeiroPedido.APublicar) return avaliado;
        return await PublicarPedidoAsync(cartao, pedidos, t).ConfigureAwait(false);
    }

    /// <summary>Com fixação em época ou chave antiga, pede a atualização do cartão.</summary>
    public async Task<string> GarantirPedidoDeAtualizacaoAsync(CancellationToken t = default)
    {
        var eu = _autoridade.Eu;
        var fixado = _autoridade.FixacoesDaConta().GetValueOrDefault(eu.ValvotraId);
        if (fixado is null || ChaveAtualAprovada(fixado, eu)) return AtualizacaoEmDia;
        List<SolicitacaoDeEntrada> pedidos;
        try { pedidos = await _caixa.RecolherPedidosAsync(ContaId, t).ConfigureAwait(false); }
        catch (Exception e) when (e is not OperationCanceledException) { return PrimeiroPedido.Indisponivel; }
        var cartao = eu.Cartao();
        if (IdDoPedido.EquivalenteValido(pedidos, ContaId, cartao) is not null) return PrimeiroPedido.PedidoEquivalenteExistente;
        return await PublicarPedidoAsync(cartao, pedidos, t).ConfigureAwait(false);
    }

    private async Task<string> PublicarPedidoAsync(CartaoDoAparelho cartao, List<SolicitacaoDeEntrada> pedidos, CancellationToken t)
    {
        var requestId = IdDoPedido.DoCartao(ContaId, cartao);
        if (IdDoPedido.Colide(pedidos, requestId)) requestId = IdDoPedido.Alternativo();
        var pedido = SolicitacaoDeEntrada.Assinada(requestId, ContaId, cartao, _autoridade.Relogio.Agora(), _autoridade.Eu.ParDeAssinatura);
        try
        {
            if (NomeParaApresentar is not null
                && ApresentacaoDoPedido.Coluna(pedido, "windows", NomeParaApresentar, _autoridade.Eu.ParDeAssinatura) is { } coluna)
                await _caixa.DepositarPedidoApresentadoAsync(pedido, coluna, ContaId, UserId, t).ConfigureAwait(false);
            else
                await _caixa.DepositarPedidoAsync(pedido, ContaId, UserId, t).ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OperationCanceledException) { return PrimeiroPedido.Indisponivel; }
        return PrimeiroPedido.Publicado;
    }

    /// <summary>Remove um aparelho: a autoridade grava a lápide e ela vai para a caixa.</summary>
    public Task<string> RemoverAsync(string alvo, AcaoHumanaLocal acao, CancellationToken t = default) =>
        EnviarAsync(_autoridade.Remover(alvo, acao), "remocao:" + alvo, t);

    /// <summary>Autoriza ou nega o pedido pelo toque de quem está neste aparelho.</summary>
    public Task<string> AutorizarAsync(SolicitacaoDeEntrada pedido, AcaoHumanaLocal acao, CancellationToken t = default) =>
        EnviarAsync(_autoridade.Autorizar(pedido, acao), pedido.RequestId, t);

    public Task<string> NegarAsync(SolicitacaoDeEntrada pedido, AcaoHumanaLocal acao, CancellationToken t = default) =>
        EnviarAsync(_autoridade.Negar(pedido, acao), pedido.RequestId, t);

    /// <summary>Autoriza o pedido pela aprovação de avaliação conferida.</summary>
    public Task<string> AutorizarPorAvaliacaoAsync(SolicitacaoDeEntrada pedido, AprovacaoDeAvaliacao aprovacao,
        CancellationToken t = default) =>
        EnviarAsync(_autoridade.AutorizarPorAvaliacao(pedido, aprovacao), pedido.RequestId, t);

    /// <summary>Depois de uma decisão gravada, deposita os eventos meus daquele pedido.</summary>
    private async Task<string> EnviarAsync(string resultado, string requestId, CancellationToken t)
    {
        if (resultado is not ("ok-autorizado" or "ok-negado" or "ok-removido")) return resultado;
        var meus = _autoridade.Eventos().Values
            .Where(e => e.RequestId == requestId && e.AutorizadorId == _autoridade.Eu.ValvotraId)
            .OrderBy(e => e.EmitidoEm);
        try
        {
            foreach (var e in meus)
                await _caixa.DepositarEventoAsync(e, ContaId, UserId, t).ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return resultado + AindaNaoEnviado + TipoDoErro.Nomear(e);
        }
        return resultado;
    }
}
