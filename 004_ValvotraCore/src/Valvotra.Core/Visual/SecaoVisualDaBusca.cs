namespace Valvotra.Core.Visual;

/// <summary>
/// A secao do "Fotos parecidas" da busca.
/// </summary>
/// <remarks>
/// Reduzida ao que renderiza resultado: estado, acertos, aviso e a continuacao do "+ Resultado".
/// </remarks>
public sealed class SecaoVisualDaBusca
{
    /// <summary>Geração emitida por AQUI. Ver <see cref="_aceitaLocal"/> para por que ela não basta.</summary>
    private long _emitida;

    /// <summary>Maior geração que nós MESMOS aceitamos (ver <see cref="Aceitar"/>).</summary>
    /// <remarks>
    /// Uma resposta já aceita (ou um prazo já vencido), chegando de novo, não sobrescreve a seção.
    /// </remarks>
    private long _aceitaLocal;

    /// <summary>
    /// A geração mais alta do AGENTE já aceita: resposta com geração menor cai.
    /// </summary>
    private long _aceitaDoAgente;

    /// <summary>Numera os pedidos de continuacao: so o ultimo vale.</summary>
    private long _pedidoDeMais;

    public const string Titulo = "Fotos parecidas";

    public SecaoVisualDaBusca()
    {
    }

    /// <summary>O que a tela mostra.</summary>
    public EstadoDaSecaoVisual Estado { get; private set; } = EstadoDaSecaoVisual.Oculta;

    /// <summary>Acertos próprios da pasta pesquisada. Vazio fora do <see cref="EstadoDaSecaoVisual.ComResultados"/>.</summary>
    public IReadOnlyList<AcertoVisual> Acertos { get; private set; } = Array.Empty<AcertoVisual>();

    /// <summary>A consulta da secao visível.</summary>
    public string ConsultaApresentada { get; private set; } = "";

    /// <summary><c>true</c> em <see cref="EstadoDaSecaoVisual.Carregando"/>.</summary>
    public bool Carregando => Estado == EstadoDaSecaoVisual.Carregando;

    /// <summary>Secao com algo a mostrar.</summary>
    public bool Visivel
        => Estado is EstadoDaSecaoVisual.Carregando or EstadoDaSecaoVisual.ComResultados or EstadoDaSecaoVisual.ComAviso;

    /// <summary>O aviso de falha, pronto (<see cref="AvisoDaSecaoVisual"/>).</summary>
    public string? Aviso { get; private set; }

    /// <summary>O motivo que o agente deu para nao buscar.</summary>
    public string? Indisponivel { get; private set; }

    /// <summary>O aviso merece [Tentar novamente].</summary>
    public bool PodeTentarDeNovo { get; private set; }

    /// <summary>Geração corrente: sela pedido e resposta. Ver <see cref="Aceitar"/>.</summary>
    public long Geracao => _emitida;

    /// <summary>A continuacao para o "+ Resultado".</summary>
    public string? Cursor { get; private set; }

    /// <summary>O agente tem mais acertos depois dos que ja vieram.</summary>
    public bool HaMais { get; private set; }

    /// <summary>Ha um pedido de continuacao em curso.</summary>
    public bool CarregandoMais { get; private set; }

    /// <summary>O ultimo pedido de continuacao falhou ou venceu o prazo.</summary>
    public bool FalhaAoCarregarMais { get; private set; }

    /// <summary>Quantos lotes de continuacao ja foram somados.</summary>
    public int LotesExtras { get; private set; }

    private void ZerarContinuacao()
    {
        Cursor = null;
        HaMais = false;
        CarregandoMais = false;
        FalhaAoCarregarMais = false;
        LotesExtras = 0;
        _pedidoDeMais++;
    }

    /// <summary>
    /// Pede o proximo lote. Devolve <c>null</c> sem resultados, sem continuacao ou com outro pedido em curso.
    /// </summary>
    public PedidoVisualDeMais? PedirMais()
    {
        if (Estado != EstadoDaSecaoVisual.ComResultados || !HaMais || CarregandoMais) return null;

        CarregandoMais = true;
        FalhaAoCarregarMais = false;
        return new PedidoVisualDeMais(_emitida, ConsultaApresentada, ++_pedidoDeMais, Cursor!);
    }

    private bool Vale(PedidoVisualDeMais p)
        => CarregandoMais
           && p.Geracao == _emitida
           && p.Numero == _pedidoDeMais
           && Estado == EstadoDaSecaoVisual.ComResultados
           && string.Equals(p.Consulta, ConsultaApresentada, StringComparison.Ordinal);

    /// <summary>
    /// Soma o lote de continuacao aos acertos, sem repetir caminho. Devolve os acertos novos,
    /// vazio se o lote falhou, ou <c>null</c> se o pedido ja nao vale.
    /// </summary>
    public IReadOnlyList<AcertoVisual>? AceitarMais(
        PedidoVisualDeMais p,
        IReadOnlyList<AcertoVisual>? novos,
        string? cursor,
        bool haMais)
    {
        if (!Vale(p)) return null;

        CarregandoMais = false;
        if (novos is null)
        {
            FalhaAoCarregarMais = true;
            return Array.Empty<AcertoVisual>();
        }

        var vistos = new HashSet<string>(Acertos.Select(a => a.CaminhoRelativo), StringComparer.OrdinalIgnoreCase);
        var ineditos = novos.Where(a => vistos.Add(a.CaminhoRelativo)).ToList();
        Acertos = [.. Acertos, .. ineditos];
        Cursor = cursor;
        HaMais = haMais;
        LotesExtras++;
        return ineditos;
    }

    /// <summary>O prazo do lote de continuacao passou: marca a falha.</summary>
    public bool ExpirarMais(PedidoVisualDeMais p)
    {
        if (!Vale(p)) return false;

        CarregandoMais = false;
        FalhaAoCarregarMais = true;
        return true;
    }

    /// <summary>
    /// Abre um pedido visual: limpa o que havia, devolve o <see cref="PedidoVisual"/> para a camada viva mandar ao agente.
    /// Devolve <c>null</c> quando nao ha o que mandar — e nesse caso a secao NAO entra em <c>Carregando</c>,
    /// pois nao ha quem responda para tira-la de la.
    /// </summary>
    public PedidoVisual? Abrir(string? consulta, ContextoDaBusca? contexto)
    {
        _emitida++;
        Acertos = Array.Empty<AcertoVisual>();
        Indisponivel = null;
        Aviso = null;
        PodeTentarDeNovo = false;
        ZerarContinuacao();

        if (string.IsNullOrWhiteSpace(consulta) || contexto is not { } escopo || !EscopoDaBuscaVisual.DevePesquisar(escopo))
        {
            Estado = EstadoDaSecaoVisual.Oculta;
            ConsultaApresentada = "";
            return null;
        }

        Estado = EstadoDaSecaoVisual.Carregando;
        ConsultaApresentada = consulta;
        return new PedidoVisual(_emitida, consulta);
    }

    /// <summary>
    /// Limpa e SELA: qualquer resposta ja enviada chega com a geracao abaixo da atual e cai em
    /// <see cref="Aceitar"/>. Sem o selo, a resposta atrasada reabriria a secao que acabou de fechar.
    /// </summary>
    public void Limpar()
    {
        _emitida++;
        ZerarContinuacao();
        Estado = EstadoDaSecaoVisual.Oculta;
        ConsultaApresentada = "";
        Acertos = Array.Empty<AcertoVisual>();
        Indisponivel = null;
        Aviso = null;
        PodeTentarDeNovo = false;
    }

    /// <summary>
    /// Aceita a resposta de um pedido visual, se ela for a atual. Duas portas de entrada:
    /// <see cref="EstadoDaSecaoVisual.ComResultados"/> (<paramref name="indisponivel"/> null) e
    /// <see cref="EstadoDaSecaoVisual.ComAviso"/> (<paramref name="acertos"/> null, ou <c>indisponivel</c> preenchido).
    /// </summary>
    /// <param name="pedido">O pedido que esta em curso.</param>
    /// <param name="geracaoDoAgente">A geracao ecoada pelo agente. 0 se vazio.</param>
    /// <param name="acertos">Acertos da busca. <c>null</c> = houve erro que merece aviso.</param>
    /// <param name="indisponivel">O que impediu a busca. Ver <see cref="Aviso"/> para a classificacao.</param>
    public bool Aceitar(
        PedidoVisual pedido,
        long geracaoDoAgente,
        IEnumerable<AcertoVisual>? acertos,
        string? indisponivel = null,
        string? cursor = null,
        bool haMais = false)
    {
        if (pedido.Geracao != _emitida) return false;
        if (pedido.Geracao <= _aceitaLocal) return false;
        if (!string.Equals(pedido.Consulta, ConsultaApresentada, StringComparison.Ordinal)) return false;
        if (geracaoDoAgente > 0 && geracaoDoAgente < _aceitaDoAgente) return false;

        _aceitaLocal = pedido.Geracao;
        if (geracaoDoAgente > _aceitaDoAgente) _aceitaDoAgente = geracaoDoAgente;

        Indisponivel = indisponivel;

        // Erro que merece aviso.
        if (acertos is null)
        {
            ComAviso(AvisoDaSecaoVisual.Falhou, podeTentar: true);
            return true;
        }

        // Motivo de NAO-busca que o agente devolveu. Falha real vira aviso (com [Tentar novamente]);
        // o resto é a indisponibilidade de sempre, sem oferecer repetir.
        if (!string.IsNullOrEmpty(indisponivel))
        {
            var falhaReal = indisponivel.StartsWith(AvisoDaSecaoVisual.PrefixoDeFalha, StringComparison.Ordinal);
            ComAviso(falhaReal ? AvisoDaSecaoVisual.Falhou : AvisoDaSecaoVisual.Indisponivel, podeTentar: falhaReal);
            return true;
        }

        // Filtra os acertos para a tela antes de montar; sem acertos a secao some.
        Acertos = EscopoDaBuscaVisual.ParaTela(acertos, 20);
        Estado = Acertos.Count > 0 ? EstadoDaSecaoVisual.ComResultados : EstadoDaSecaoVisual.Oculta;
        Cursor = cursor;
        HaMais = Acertos.Count > 0 && haMais;
        return true;
    }

    /// <summary>
    /// Os pedidos de miniatura do lote: um por acerto. Vazio fora de
    /// <see cref="EstadoDaSecaoVisual.ComResultados"/>.
    /// </summary>
    public IReadOnlyList<PedidoDeMiniatura> PedidosDeMiniatura()
    {
        if (Estado != EstadoDaSecaoVisual.ComResultados) return Array.Empty<PedidoDeMiniatura>();

        var pedidos = new List<PedidoDeMiniatura>(Acertos.Count);
        foreach (var a in Acertos) pedidos.Add(new PedidoDeMiniatura(a.RowKey, a.FolderId, a.CaminhoRelativo));
        return pedidos;
    }

    /// <summary>
    /// A miniatura volta pela GERAÇÃO: o caminho não sela nada, e a geração é o que separa uma busca
    /// velha de uma nova sobre o mesmo exemplo.
    /// </summary>
    public bool AceitaMiniatura(long geracao, string rowKey)
    {
        if (Estado != EstadoDaSecaoVisual.ComResultados) return false;
        if (geracao != _emitida) return false;
        foreach (var a in Acertos)
            if (string.Equals(a.RowKey, rowKey, StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>
    /// <see cref="AvisoDaSecaoVisual.PrazoVencido"/>: so vale para o pedido atual ainda em
    /// <see cref="EstadoDaSecaoVisual.Carregando"/>. Sela a geracao, e a resposta atrasada cai em <see cref="Aceitar"/>.
    /// </summary>
    public bool ExpirarPrazo(PedidoVisual pedido)
    {
        if (pedido.Geracao != _emitida || pedido.Geracao <= _aceitaLocal) return false;
        if (Estado != EstadoDaSecaoVisual.Carregando) return false;
        if (!string.Equals(pedido.Consulta, ConsultaApresentada, StringComparison.Ordinal)) return false;

        _aceitaLocal = pedido.Geracao;
        ComAviso(AvisoDaSecaoVisual.PrazoVencido, true);
        return true;
    }

    /// <summary>Troca a secao por um aviso, sem acertos nem continuacao.</summary>
    private void ComAviso(string texto, bool podeTentar)
    {
        ZerarContinuacao();
        Acertos = Array.Empty<AcertoVisual>();
        Aviso = texto;
        PodeTentarDeNovo = podeTentar;
        Estado = EstadoDaSecaoVisual.ComAviso;
    }
}
