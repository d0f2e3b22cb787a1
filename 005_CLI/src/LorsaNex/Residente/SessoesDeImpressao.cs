using System.Collections.Concurrent;
using LorsaNex.Par;

namespace LorsaNex.Residente;

/// <summary>
/// O dono dos pareamentos de impressão da sala do residente — um
/// <see cref="ImpressaoNoPar"/> por par da conta, cada um no seu canto
/// do disco, nenhum sabendo dos outros. Dono, também, da roda de
/// eventos do par: o sinal de <c>par.online</c> liga a conversa de
/// cada par, o de <c>par.offline</c> a derruba. Mora no Shell porque é
/// ele quem junta os delegados da sala (a pasta do spool, a crença do
/// canal, a partida do atendente) com os transportes da conta feita ao
/// cenário — o gerente do livro não enxerga nem a conexão nem a pasta.
/// </summary>
internal sealed class SessoesDeImpressao
{
    private readonly Func<string> _eu;
    private readonly Action<string>? _registrar;

    /// <summary>
    /// O canal de atender o pedido que cada sessão criada de agora em
    /// diante ganha — o <c>PainelDeImpressao</c> da sala, preenchido
    /// pelo pai depois do corte. Sessão criada antes do corte nasce sem
    /// ele; o <see cref="AtenderCom"/> do corte cobre a que já estava à
    /// mesa.
    /// </summary>
    internal IAtendenteDeImpressao? Atendente { get; set; }

    /// <summary>
    /// A fronteira do plano para o trabalho do par (o despacho de
    /// 2026-05-07), preenchida pelo pai depois do corte e repassada a
    /// cada par na hora da abertura do fio delegado. Sessão criada
    /// antes do corte nasce sem ela — o padrão de sempre: o corte cobre
    /// quem já estava à mesa.
    /// </summary>
    internal Func<string, bool>? AdmitirPedido { get; set; }

    /// <summary>
    /// Binds the admission delegate in place at this moment to this par. It is null while
    /// AdmitirPedido is unset, so a session created before it is filled has no admission check
    /// until AoConectar runs for it again.
    /// </summary>
    private Func<bool>? Portaria(string par) =>
        AdmitirPedido is { } admitir ? () => admitir(par) : null;

    /// <summary>
    /// Keys are canonical par ids compared ordinally. Every lookup first passes through
    /// IdDoFio.Canonico, so a raw par must never be used as a key.
    /// </summary>
    private readonly ConcurrentDictionary<string, ImpressaoNoPar> _sessoes = new(StringComparer.Ordinal);

    /// <summary>
    /// Roteamento **ordinal** de propósito: o <c>par</c> que o transporte
    /// cola na linha é o que o app mandou no QUIC — para o parceiro mandar
    /// impressão por esta conta, o par tem de reconhecer a saúde da conta
    /// pela chave que tem no disco dele (a que veio no ticket do plano),
    /// byte a byte. Um roteamento que dobrasse caixa quebraria esse fio em
    /// silêncio, sem um único erro.
    /// </summary>
    /// <summary>
    /// As sessões que caíram no remendo — com canal vivo, quadro de
    /// impressão ainda chegando. Quadro de
    /// impressão pelo transporte de uma sessão que <b>não</b> está em
    /// <see cref="_sessoes"/> mora aqui, até morrer o canal; guardar só a
    /// última enterraria a anterior viva, e o par dela ficaria surdo
    /// até o parceiro tentar de novo.
    /// </summary>
    private readonly ConcurrentDictionary<string, ImpressaoNoPar>
        _aposentadas = new(StringComparer.Ordinal);

    /// <summary>
    /// O que o aposento mais vê: pareamento de impressão — um quadro de
    /// contagem de página a cada segundo cai aqui, por conexão antiga,
    /// e o diário não liga de novo a cada um.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> _deOutraConexao = new(StringComparer.Ordinal);

    internal SessoesDeImpressao(Func<string> eu, Action<string>? registrar = null)
    {
        _eu = eu;
        _registrar = registrar;
    }

    /// <summary>
    /// A copy, so callers can iterate while sessions are added or removed concurrently.
    /// </summary>
    internal IReadOnlyCollection<string> Pares => _sessoes.Keys.ToArray();

    /// <summary>A sessão do par, se ele foi visto conectado nesta sala.</summary>
    internal ImpressaoNoPar? Sessao(string par) =>
        _sessoes.TryGetValue(IdDoFio.Canonico(par), out var sessao) ? sessao : null;

    /// <summary>
    /// Um par conectou na sala — abre a sessão de impressão na pasta dele
    /// lá dentro e a aterra à mesa do <paramref name="selo"/>: o aparelho
    /// que oferece a impressora, sós no mais no par, carimbado na
    /// conta/com. Reconectação do mesmo par enterra a sessão atual antes
    /// de criar outra por cima, para o canal antigo não ficar servindo a
    /// partir de uma pasta trocada pelo par novo (guarda de contrato MTG-3).
    /// </summary>
    internal void AoConectar(ITransporteDoPar transporte, ISeloDoPar selo)
    {
        // Canonicalized once; every map below uses this same key.
        var par = IdDoFio.Canonico(transporte.Par);

        // Uma sessão já à mesa, com o mesmo transporte, é a mesa: só
        // recebe o atendente e a portaria atuais, sem criar outra sessão.
        if (_sessoes.TryGetValue(par, out var corrente) &&
            ReferenceEquals(corrente.Transporte, transporte))
        {
            corrente.Atendente = Atendente;
            corrente.AdmitirPedido = Portaria(par);
            return;
        }

        // Creation may return null. In that case any existing session stays in place and nothing
        // is retired.
        var nova = ImpressaoNoPar.Criar(transporte, _eu, selo, _registrar);
        if (nova is null)
            return;

        nova.Atendente = Atendente;
        nova.AdmitirPedido = Portaria(par);
        if (_sessoes.TryGetValue(par, out var antiga))
        {
            // A antiga **pode ainda ter o canal vivo**:
            // re-aconselhamento do gerente sem queda, ou até o pareamento
            // de um par já pareado. Enterrá-la sem aviso tirava o dono do fio
            // dos quadros de impressão ainda em rota — o par ficava surdo até o
            // parceiro tentar de novo. Aposenta-se: os quadros dela seguem pelo
            // transporte DELA (AoChegarQuadro), só os pedidos procuram a nova.
            if (_aposentadas.TryGetValue(par, out var velha) && !ReferenceEquals(velha, antiga))
                velha.Desconectou();

            // Only a session whose channel is still open is kept as retired. A dead one is torn
            // down and the retired slot is cleared. Together with the check above, this leaves at
            // most one retired session per par.
            if (antiga.CanalAberto)
            {
                antiga.Aposentar();
                _aposentadas[par] = antiga;
            }
            else
            {
                antiga.Desconectou();
                _aposentadas.TryRemove(par, out _);
            }
            _registrar?.Invoke(
                $"IMPRESSAO — sessão de {Curto(par)} trocada: sid={antiga.Sid8} " +
                $"({antiga.EstadoDoCanal}{(antiga.CanalAberto ? ", aposentada" : "")}) → sid={nova.Sid8}.");
        }

        // Installed only after the old session is retired or torn down. Until then, frames on the
        // old transport still find it in _sessoes.
        _sessoes[par] = nova;
    }

    /// <summary>
    /// First eight characters for log lines; an id shorter than that, e.g. "abc", is used whole.
    /// </summary>
    private static string Curto(string id) => id[..Math.Min(8, id.Length)];

    /// <summary>
    /// Um par desconectou da sala (offline ou re-selado tarde demais) — a sessão
    /// dele desmonta agora, sem esperar o par de volta, e a aposentada
    /// dele também.
    /// </summary>
    internal void AoDesconectar(string par)
    {
        // Unlike AoPerder, this drops both the current and the retired session whatever their
        // transport.
        if (_sessoes.TryRemove(IdDoFio.Canonico(par), out var sessao))
            sessao.Desconectou();
        if (_aposentadas.TryRemove(IdDoFio.Canonico(par), out var morta))
            morta.Desconectou();
    }

    /// <summary>
    /// O par da sessão viu o fio morrer (o medidor <c>ConexaoPerdida</c>,
    /// ou a abertura do fio errada) — enterra a sessão <b>dele</b> (não a
    /// de um par que tenha tomado o lugar) e o re-aconselhamento de
    /// sempre traz os dois de volta.
    /// </summary>
    internal void AoPerder(ITransporteDoPar transporte)
    {
        var par = IdDoFio.Canonico(transporte.Par);
        // The KeyValuePair overload removes only if the entry still holds this exact session. A
        // late loss notice therefore never removes a newer session installed for the same par.
        if (_sessoes.TryGetValue(par, out var sessao) &&
            ReferenceEquals(sessao.Transporte, transporte) &&
            _sessoes.TryRemove(new KeyValuePair<string, ImpressaoNoPar>(par, sessao)))
        {
            sessao.Desconectou();
            _registrar?.Invoke($"IMPRESSAO — conexão com {Curto(par)} sid={sessao.Sid8} perdida; sessão de impressão removida.");
        }

        // Same rule for the retired slot: only the retired session bound to the lost transport is
        // torn down.
        if (_aposentadas.TryGetValue(par, out var morta) &&
            ReferenceEquals(morta.Transporte, transporte) &&
            _aposentadas.TryRemove(new KeyValuePair<string, ImpressaoNoPar>(par, morta)))
        {
            morta.Desconectou();
        }
    }

    /// <summary>
    /// O par parou de dar fé do selo que oferecia (trocou de aparelho,
    /// deixou de oferecer, saiu do plano até a janela esgotar) — a
    /// sessão de impressão derruba-se no ato. Guardar o pareamento do
    /// par já cortado é guardar a senha de um cliente derrotado.
    /// </summary>
    internal void InvalidarPar(string par, string motivo)
    {
        var chave = IdDoFio.Canonico(par);
        // Read before removal so the log line appears only when a current session existed. A par
        // with only a retired session is torn down without a line.
        var eraSessao = _sessoes.ContainsKey(chave);
        AoDesconectar(chave);
        if (eraSessao)
            _registrar?.Invoke($"IMPRESSAO — sessão de impressão de {Curto(chave)} removida ({motivo}).");
    }

    /// <summary>
    /// Roteia quadro de pareamento de impressão pelo ticket do par para a
    /// sessão dele — mesmo transporte lá, mesma conta, peça de impressão.
    /// Conexão diferente da registrada é descartada e registrada uma vez —
    /// o aposento de uma sessão nasce disso: o par ligou de novo
    /// enquanto a conexão antiga estava cega para o fio, e o par que respondia
    /// era a conexão velha, viva no cache (2026-05-21).
    /// </summary>
    internal void AoChegarQuadro(ITransporteDoPar transporte, byte[] dados)
    {
        var par = IdDoFio.Canonico(transporte.Par);
        // Routing is by transport identity as well as par: current session first, then the retired
        // one. Each connection's frames reach the session that owns that connection.
        if (_sessoes.TryGetValue(par, out var sessao) && ReferenceEquals(sessao.Transporte, transporte))
        {
            sessao.AoChegarQuadro(dados);
            return;
        }

        // A conexão antiga da sessão trocada recebeu o quadro depois da
        // troca: o transporte ainda é dela, e o quadro segue para ela.
        if (_aposentadas.TryGetValue(par, out var aposentada) && ReferenceEquals(aposentada.Transporte, transporte))
        {
            aposentada.AoChegarQuadro(dados);
            return;
        }

        // Um quadro de IMPRESSÃO numa conexão que não é a sessão registrada
        // nem a aposentada: o quadro não pode cair em silêncio — descarta-se
        // e registra-se, para o diário dizer por que aquele pedido não foi
        // tratado.
        if (!QuadroDeArquivo.Ler(dados, out var quadro) ||
            quadro.Tipo is not (TipoDeQuadroDeArquivo.ControleDeImpressao or TipoDeQuadroDeArquivo.OfertaDeImpressao))
            return;
        // Counted per par and never reset in this class. DeveRegistrar picks which counts are
        // written, so a frame arriving every second does not flood the log.
        var n = _deOutraConexao.AddOrUpdate(par, 1, (_, v) => v + 1);
        if (ImpressaoNoPar.DeveRegistrar(n))
            _registrar?.Invoke(
                $"IMPRESSAO — {quadro.Tipo} de {Curto(par)} pela conexão sid={Curto(transporte.Sid)}, " +
                $"mas a registrada é sid={sessao?.Sid8 ?? "nenhuma"}; descartado (x{n}).");
    }

    /// <summary>
    /// A partida do atendente de pedidos — chamada pelo pai quando a bomba
    /// do transporte e a sala da mesa estão de pé. Todas as sessões já
    /// criadas (todos os pares) atendem a partir daí; as que nascerem
    /// depois tomam o mesmo atendente.
    /// </summary>
    internal void AtenderCom(IAtendenteDeImpressao atendente)
    {
        // Stored before the loop so sessions created later pick it up in AoConectar; sessions that
        // already exist are updated here.
        Atendente = atendente;
        foreach (var sessao in _sessoes.Values)
            sessao.Atendente = atendente;
    }
}
