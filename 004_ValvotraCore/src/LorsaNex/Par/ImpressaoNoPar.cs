using System.Threading.Channels;

namespace LorsaNex.Par;

/// <summary>
/// O canal "impressao" de <b>um</b> Par.
/// <para>Este tipo não conhece a impressora. Recebe quadros pelo canal de arquivo e envia os que saem.
/// Quem imprime é o <see cref="IAtendenteDeImpressao"/>, ligado por <see cref="Atendente"/>.
/// Se nada estiver ligado, o que chega para o atendente é descartado.</para>
///
/// <para>Cada quadro vai selado, com dado autenticado que o amarra ao par, à identidade local,
/// à sessão e ao transfer_id. A identidade local vem de <c>eu</c>; sem ela, nada entra nem sai.</para>
/// </summary>
internal sealed class ImpressaoNoPar
{
    private readonly ITransporteDoPar _transporte;
    private readonly Guid _sid;
    private readonly Func<string> _eu;
    private readonly ISeloDoPar _selo;
    private readonly Action<string>? _registrar;

    /// <summary>O serviço que atende ofertas e pedidos de impressão deste par.</summary>
    internal IAtendenteDeImpressao? Atendente { get; set; }

    /// <summary>A portaria: responde se este par pode pedir impressão.
    /// <c>null</c> = sem portaria.</summary>
    internal Func<bool>? AdmitirPedido { get; set; }

    /// <summary>
    /// O <see cref="Atendente"/> <i>admitido</i>: <c>null</c> se não houver atendente ou se a
    /// portaria recusar — o chamador segue como se serviço nenhum estivesse ligado.
    /// </summary>
    private IAtendenteDeImpressao? AtendenteAdmitido(string oQue)
    {
        var atendente = Atendente; if (atendente == null) return null;
        // Sem portaria ligada, o comportamento de sempre: atender.
        var admitir = AdmitirPedido; if (admitir != null && !admitir()) { _registrar?.Invoke($"IMPRESSAO — {oQue} recusado pela portaria do plano; descartado."); return null; }
        return atendente;
    }

    // Quem espera resposta deste id: a consulta de impressoras (pelo transfer_id da
    // consulta) ou o estado de um trabalho (pelo print_id).
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, Espera> _esperas = new();

    /// <summary>O pendurado de quem espera um quadro deste id.</summary>
    private Espera EsperaDe(Guid id) => _esperas.GetOrAdd(id, _ => new Espera());

    /// <summary>Quem para de esperar deixa a entrada — <b>e o pendurado junto</b>.</summary>
    internal void EsquecerEspera(Guid id) => _esperas.TryRemove(id, out _);

    /// <summary>O conector deste par saiu: destrava quem esperava.</summary>
    internal void Desconectou()
    {
        foreach (var espera in _esperas.Values)
        {
            espera.Impressoras.TrySetCanceled();
            espera.Estados.Writer.TryComplete();
        }
        _esperas.Clear();
    }

    // Aposentada: só respostas de impressoras ainda entram; as esperas de estado são encerradas.
    internal bool Aposentada => _aposentada;
    private volatile bool _aposentada;
    internal void Aposentar()
    {
        _aposentada = true;
        foreach (var par in _esperas)
            if (!par.Value.Consulta)
            {
                par.Value.Impressoras.TrySetCanceled();
                par.Value.Estados.Writer.TryComplete();
                _esperas.TryRemove(par.Key, out _);
            }
    }

    /// <summary>Consultas de impressoras ainda aguardadas — telemetria.</summary>
    internal int ConsultasPendentes => System.Linq.Enumerable.Count(_esperas.Values, e => e.Consulta);

    // Um pendurado por consulta; um por trabalho que espera estado.
    private sealed class Espera
    {
        /// <summary>Uma consulta de impressoras, não um trabalho que espera estado.</summary>
        internal bool Consulta { get; init; }
        internal TaskCompletionSource<ControleDeImpressao> Impressoras { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        internal Channel<ControleDeImpressao> Estados { get; } = Channel.CreateUnbounded<ControleDeImpressao>();
    }

    private ImpressaoNoPar(ITransporteDoPar transporte, Guid sid, Func<string> eu, ISeloDoPar selo, Action<string>? registrar)
    { _transporte = transporte; _sid = sid; _eu = eu; _selo = selo; _registrar = registrar; }

    internal static ImpressaoNoPar? Criar(ITransporteDoPar transporte, Func<string> eu, ISeloDoPar selo, Action<string>? registrar)
    {
        if (!Guid.TryParse(transporte.Sid, out var sid)) return null;
        return new ImpressaoNoPar(transporte, sid, eu, selo, registrar);
    }

    internal string Par => _transporte.Par;
    internal string Sid8 => _sid.ToString()[..8];

    /// <summary>
    /// O estado do canal de arquivo da sessão; "indisponivel" se o transporte não o souber dizer.
    /// </summary>
    internal string EstadoDoCanal
    {
        get
        {
            try { return _transporte.EstadoDoCanal(CanalDoPar.Arquivo); }
            catch (InvalidOperationException) { return "indisponivel"; }
        }
    }
    internal bool CanalAberto => EstadoDoCanal == "open";

    internal ITransporteDoPar Transporte => _transporte;

    internal void AoChegarQuadro(byte[] dados)
    {
        try
        {
            if (FormatoDeArquivo.Ler(dados, out var quadro) != 0) return;
            // Só os dois quadros de impressão; os demais não são deste setor.
            if (quadro.Tipo != TipoDeQuadroDeArquivo.ControleDeImpressao && quadro.Tipo != TipoDeQuadroDeArquivo.OfertaDeImpressao) return;
            if (quadro.Sid != _sid)
            {
                var n = Interlocked.Increment(ref _sidDiferente);
                if (DeveRegistrar(n)) _registrar?.Invoke($"IMPRESSAO — {quadro.Tipo} com sid={quadro.Sid.ToString()[..8]} na sessão sid={Sid8} de {Curto(_transporte.Par)}; descartado (x{n}).");
                return;
            }
            var euPar = _eu() ?? "";
            if (euPar.Length == 0)
            {
                // Sem identidade local não há como provar: descarta.
                var n = Interlocked.Increment(ref _semIdentidade);
                if (DeveRegistrar(n)) _registrar?.Invoke($"IMPRESSAO — {quadro.Tipo} chegou sem identidade local carregada; descartado (x{n}).");
                return;
            }
            // Abre selado pelo par — autenticado que é desta conexão. Sem isso, some.
            var aad = DadoAutenticadoDeArquivo.De(_transporte.Par, euPar, quadro.Sid, quadro.TransferId, quadro.Tipo, quadro.Offset);
            byte[] claro;
            try
            {
                claro = _selo.AbrirArquivo(dados.AsSpan(quadro.NonceInicio, 12).ToArray(), dados.AsSpan(quadro.CifradoInicio, quadro.CifradoTamanho).ToArray(),
                    aad, _transporte.Par, _sid.ToString());
            }
            catch (Exception) { _registrar?.Invoke($"IMPRESSAO — {quadro.Tipo} não autenticou; descartado."); return; }

            // Onde o corpo diz o transfer_id, ele tem de ser o do quadro.
            var deQuadro = ImpressaoRemota.TransferIdExigido((byte)quadro.Tipo, claro);
            if (deQuadro is { } espelhado && espelhado != quadro.TransferId)
            {
                _registrar?.Invoke($"IMPRESSAO — {quadro.Tipo}: transfer_id ≠ print_id; descartado.");
                return;
            }

            if (quadro.Tipo == TipoDeQuadroDeArquivo.OfertaDeImpressao)
            {
                if (_aposentada) { _registrar?.Invoke($"IMPRESSAO — OFERTA_DE_IMPRESSAO na conexão aposentada sid={Sid8} de {Curto(_transporte.Par)}; descartada."); return; }
                var atendente = AtendenteAdmitido("OFERTA_DE_IMPRESSAO");
                if (atendente == null) { _registrar?.Invoke("IMPRESSAO — OFERTA_DE_IMPRESSAO sem serviço ligado; descartada."); return; }
                var oferta = ImpressaoRemota.LerOfertaDeImpressao(claro);
                if (oferta is null) { _registrar?.Invoke("IMPRESSAO — OFERTA_DE_IMPRESSAO malformada; descartada."); return; }
                _registrar?.Invoke(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"IMPRESSAO — OFERTA_DE_IMPRESSAO {Curto(oferta.PrintId)} {oferta.Tamanho} B."));
                atendente.AoChegarOferta(this, oferta);
                return;
            }

            var controle = ImpressaoRemota.Ler(claro);
            if (controle is null) { _registrar?.Invoke("IMPRESSAO — CONTROLE malformado; descartado."); return; }
            // Aposentada: só as ações 0 e 1 ainda entram.
            if (_aposentada && controle.Acao > 1)
            { _registrar?.Invoke($"IMPRESSAO — acao {controle.Acao} na conexão aposentada sid={Sid8} de {Curto(_transporte.Par)}; descartada."); return; }

            switch (controle.Acao)
            {
                case ControleDeImpressao.AcaoImpressoras:
                    // IMPRESSORAS reusa o transfer_id da consulta: o casamento é pelo cabeçalho
                    // do quadro, que o selo amarra ao dado autenticado.
                    if (_esperas.TryGetValue(quadro.TransferId, out var espera) && espera.Consulta)
                    {
                        _registrar?.Invoke($"IMPRESSAO — IMPRESSORAS {Curto(quadro.TransferId)} recusa={controle.Recusa} n={controle.Lista.Count} sid={Sid8}{(_aposentada ? " (conexão aposentada)" : "")}.");
                        espera.Impressoras.TrySetResult(controle);
                    }
                    else
                    {
                        // Tardia (a espera expirou antes) ou de outra tentativa.
                        var n = Interlocked.Increment(ref _tardias);
                        if (DeveRegistrar(n)) _registrar?.Invoke($"IMPRESSAO — IMPRESSORAS {Curto(quadro.TransferId)} sem consulta esperando (tardia ou de tentativa anterior) sid={Sid8}; ignorada (x{n}).");
                    }
                    break;
                case ControleDeImpressao.AcaoEstado:
                    _registrar?.Invoke($"IMPRESSAO — ESTADO {Curto(controle.PrintId)} estado={controle.Estado} erro={controle.Erro}.");
                    EsperaDe(controle.PrintId).Estados.Writer.TryWrite(controle);
                    break;
                default:  // PEDIR
                    var atendente = AtendenteAdmitido("pedido de impressão");
                    if (atendente == null) { _registrar?.Invoke($"IMPRESSAO — acao {controle.Acao} sem serviço ligado; descartada."); break; }
                    atendente.AoChegarControle(this, quadro.TransferId, controle);
                    break;
            }
        }
        catch (Exception e) { _registrar?.Invoke($"IMPRESSAO — falha ao tratar quadro ({e.GetType().Name})."); }
    }

    /// <summary>O atendente responde IMPRESSORAS no id da consulta que pediu.</summary>
    internal bool ResponderImpressoras(Guid correlacao, byte[] corpo) => Enviar(TipoDeQuadroDeArquivo.ControleDeImpressao, correlacao, corpo);

    /// <summary>O atendente informa ao pedinte o estado de um trabalho que ele pediu, no print_id dele.</summary>
    internal bool ResponderEstado(Guid printId, byte estado, byte erro, uint jobId, string? motivo)
        => Enviar(TipoDeQuadroDeArquivo.ControleDeImpressao, printId, ImpressaoRemota.EstadoDoTrabalho(printId, estado, erro, jobId, motivo));

    /// <summary>Pergunta ao outro par quais impressoras ele tem.</summary>
    internal bool Consultar(Guid correlacao) => Enviar(TipoDeQuadroDeArquivo.ControleDeImpressao, correlacao, ImpressaoRemota.Consultar());

    /// <summary>Pede ao outro par que imprima. O corpo vai selado como os demais controles.</summary>
    internal bool PedirImpressao(Guid printId, byte[] corpo) => Enviar(TipoDeQuadroDeArquivo.ControleDeImpressao, printId, corpo);

    /// <summary>
    /// Oferece ao par remoto um arquivo para impressão: print_id, tamanho, SHA-256 e nome.
    /// </summary>
    internal bool OfertarParaImpressao(Guid printId, ulong tamanho, byte[] sha256, string nome)
        => Enviar(TipoDeQuadroDeArquivo.OfertaDeImpressao, printId, ImpressaoRemota.OfertaDeImpressao(printId, tamanho, sha256, nome));

    /// <summary>Abre a espera da resposta a uma consulta, antes de pedir — para a
    /// resposta que chegar em seguida ter onde cair.</summary>
    internal void PrepararConsulta(Guid correlacao) => _esperas.TryAdd(correlacao, new Espera { Consulta = true });

    /// <summary>
    /// Espera a resposta a uma consulta até o prazo ou o cancelamento; <c>null</c> se não vier.
    /// A entrada da espera é sempre esquecida ao fim.</summary>
    internal async Task<ControleDeImpressao?> EsperarImpressorasAsync(Guid correlacao, TimeSpan prazo, CancellationToken cancelar)
    {
        var espera = _esperas.GetOrAdd(correlacao, _ => new Espera { Consulta = true });
        using var relogio = new CancellationTokenSource(prazo);
        using var junto = CancellationTokenSource.CreateLinkedTokenSource(relogio.Token, cancelar);
        try { return await espera.Impressoras.Task.WaitAsync(junto.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) { return null; }
        finally { EsquecerEspera(correlacao); }
    }

    /// <summary>
    /// Espera o próximo estado de um trabalho pedido; <c>null</c> por prazo, cancelamento ou
    /// espera encerrada. Quem chama esquece a entrada ao decidir o trabalho.
    /// </summary>
    internal async Task<ControleDeImpressao?> EsperarEstadoAsync(Guid printId, TimeSpan prazo, CancellationToken cancelar)
    {
        var espera = EsperaDe(printId);
        using var relogio = new CancellationTokenSource(prazo);
        using var junto = CancellationTokenSource.CreateLinkedTokenSource(relogio.Token, cancelar);
        try { return await espera.Estados.Reader.ReadAsync(junto.Token).ConfigureAwait(false); }
        catch (Exception e) when (e is OperationCanceledException or ChannelClosedException) { return null; }
    }

    private static string Curto(Guid id) { var s = id.ToString(); return s[..8]; }
    private static string Curto(string id) => id[..Math.Min(8, id.Length)];

    private bool Enviar(TipoDeQuadroDeArquivo tipo, Guid id, byte[] claro)
    {
        var euPar = _eu() ?? "";
        if (euPar.Length == 0 || !CanalAberto) return false;
        try
        {
            var aad = DadoAutenticadoDeArquivo.De(euPar, _transporte.Par, _sid, id, tipo, 0UL);
            var (nonce, cifrado) = _selo.SelarArquivo(claro, aad, _transporte.Par, _sid.ToString());
            var quadro = FormatoDeArquivo.Escrever(tipo, _sid, id, 0, nonce, cifrado);
            if (quadro == null) return false;
            _transporte.Enviar(CanalDoPar.Arquivo, quadro);
            return true;
        }
        catch (Exception e) { _registrar?.Invoke($"IMPRESSAO — {tipo} não saiu ({e.GetType().Name})."); return false; }
    }

    private int _sidDiferente, _semIdentidade, _tardias;

    /// <summary>
    /// Registra o 1º, 10º, 100º e 1000º descarte e depois cada 10.000º.
    /// </summary>
    internal static bool DeveRegistrar(int n) => n is 1 or 10 or 100 or 1000 || n % 10_000 == 0;
}
