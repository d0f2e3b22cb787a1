using System.Net.NetworkInformation;
using LorsaNex.Ipc;
using LorsaNex.Instalacao;
using Valvotra.Core.Atualizacao;

namespace LorsaNex.Residente;

/// <summary>A gestão da atualização que mora no residente: a consulta acontece sozinha na
/// partida e conforme a agenda, volta a ser tentada quando a rede volta e atende os pedidos
/// que os utilitários fazem pelo pipe. A verificação passa por
/// <see cref="OrquestradorDaAtualizacao.VerificarAsync(CancellationToken, bool)"/>. Preparar e
/// substituir os utilitários continuam fora daqui: o residente só avisa e responde.</summary>
internal sealed class AtualizadorDoAgente
{
    /// <summary>
    /// Upper bound on each idle wait: even with no requests, the loop wakes at least every 5 s to
    /// reapply the gate. The same delay separates passes after an exception, so repeated errors
    /// don't spin.
    /// </summary>
    private static readonly TimeSpan PassoDoPortao = TimeSpan.FromSeconds(5);

    // A volta da rede dispara uma tentativa imediata; a tempestade de mudanças que o Windows às
    // vezes avisa aos poucos não vira uma por evento.
    private static readonly TimeSpan IntervaloMinimoPelaRede = TimeSpan.FromMinutes(2);

    private readonly OrquestradorDaAtualizacao _orquestrador;
    private readonly Action<string> _diario;
    private readonly ArmazemDaAtualizacao _armazem;
    // Os pedidos chegam do pipe fora do laço e os eventos do sistema podem repetir: guardar o que
    // chegou como bits permite acordar o laço sempre que der, sem fila para encher.
    private const int PedidoBaixar = 1, PedidoRede = 2, PedidoAoAbrir = 4;
    /// <summary>
    /// Request bits are merged with Interlocked.Or and read-and-cleared with Interlocked.Exchange.
    /// Repeated requests of one kind collapse into a single bit. Extra semaphore releases only
    /// cause passes that find 0.
    /// </summary>
    private int _pedidos;
    // Só depois de uma falha a volta da rede antecipa a próxima tentativa.
    private volatile bool _ultimaFalhou;
    private readonly SemaphoreSlim _acordar = new(0);

    internal AtualizadorDoAgente(OrquestradorDaAtualizacao orquestrador, ArmazemDaAtualizacao armazem, Action<string> diario)
    {
        _orquestrador = orquestrador;
        _armazem = armazem;
        _diario = diario;
    }

    /// <summary>Monta o gestor com o mesmo canal que os utilitários leem.
    /// Compilação de bancada (build 0) não consulta nada.</summary>
    internal static AtualizadorDoAgente? Criar(Action<string> diario)
    {
        var instalado = MarcaDaEntrega.Minha.Build;
        // A build of 0 or less yields no updater at all, so callers must cope with null.
        if (instalado <= 0)
        {
            diario("ATUALIZACAO desligada: compilação de bancada (build 0)");
            return null;
        }
        var armazem = new ArmazemDaAtualizacao(ArmazemDaAtualizacao.PastaPadrao());
        var pasta = AppContext.BaseDirectory;
        var canal = CanalDeAtualizacao.Ler(pasta);
        // The lab server is logged with a marker so a non-default server stands out in the diary.
        var lab = CanalDeAtualizacao.Laboratorio(canal, Environment.GetEnvironmentVariable("VALVOTRA_ATUALIZACAO_LAB"));
        var orquestrador = new OrquestradorDaAtualizacao(new ClienteDeVersoes(), armazem, canal, instalado,
            Environment.OSVersion.Version, new AuthenticodeDoWindows(), null, () => TransferenciasEmAndamento.Total,
            diario: diario, servidorDeLaboratorio: lab);
        diario($"ATUALIZACAO ligada: canal {canal}, build instalado {instalado}"
            + (lab is null ? "" : " — ★ SERVIDOR DE LABORATÓRIO " + lab.Host));
        // The installation is checked once, before the loop or the pipe can use the orchestrator.
        orquestrador.ConferirInstalacao(pasta);
        return new AtualizadorDoAgente(orquestrador, armazem, diario);
    }

    /// <summary>Registra um pedido e acorda o laço.</summary>
    private void Pedir(int pedido)
    {
        // The bit is set before the release, so the pass that wakes always finds it.
        Interlocked.Or(ref _pedidos, pedido);
        _acordar.Release();
    }

    /// <summary>A rede voltou: vira sinal para o laço se a última tentativa falhou.</summary>
    private void AoMudarARede(object? sender, NetworkAvailabilityEventArgs e)
    {
        // The handler only sets a bit. Checks, throttling and the schedule change all happen
        // inside the loop.
        if (e.IsAvailable && _ultimaFalhou) Pedir(PedidoRede);
    }

    /// <summary>O laço da agenda: consulta na hora marcada, retoma downloads, aplica o portão e
    /// atende os pedidos que chegaram.</summary>
    internal async Task RodarAsync(CancellationToken ct)
    {
        _orquestrador.AplicarPortao();
        var agora = DateTimeOffset.UtcNow;
        var ultima = _orquestrador.Retrato().UltimaConsulta;
        var proxima = AgendaDaConsulta.NaPartida(agora, ultima, Random.Shared.NextDouble());
        DateTimeOffset? proximoDownload = null;
        // MinValue keeps the first network return from being held back by IntervaloMinimoPelaRede.
        var ultimaTentativa = DateTimeOffset.MinValue;
        var gatilho = "partida";
        // A consulta da abertura devolve a agenda que vigorava antes dela quando o portão a recusa.
        var daAbertura = false;
        // Saved copies of the schedule. A gate-refused open check restores them in place of its
        // own "now".
        var proximaSemAbertura = proxima;
        var gatilhoSemAbertura = gatilho;
        // After a check earlier today, startup makes no check. It only schedules a download resume
        // after a random delay, and later checks are labelled "agenda".
        if (AgendaDaConsulta.JaConsultouHoje(agora, ultima))
        {
            _diario("ATUALIZACAO já consultada hoje às " + Hora(ultima!.Value) + " — próxima consulta automática a partir de " + Hora(proxima));
            proximoDownload = agora + AgendaDaConsulta.NaPartida(Random.Shared.NextDouble());
            gatilho = "agenda";
        }
        else _diario("ATUALIZACAO consulta automática da partida às " + Hora(proxima) + (ultima is { } u ? " (última bem-sucedida: " + Hora(u) + ")" : " (nenhuma consulta anterior)"));
        NetworkChange.NetworkAvailabilityChanged += AoMudarARede;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    agora = DateTimeOffset.UtcNow;
                    if (agora >= proxima)
                    {
                        ultimaTentativa = agora;
                        var antes = _orquestrador.Retrato().UltimaConsulta;
                        // The flag is cleared before awaiting, so an exception during the check
                        // cannot leave the next pass treated as an open check.
                        var deAbertura = daAbertura;
                        daAbertura = false;
                        var estado = await (deAbertura
                            ? _orquestrador.VerificarAoAbrirAsync(ct)
                            : _orquestrador.VerificarAsync(ct, permitirHoje: true));
                        // Null means the gate refused. The loop continues straight to the top,
                        // skipping the wait, and the restored time decides whether a check runs at
                        // once.
                        if (estado is null)
                        {
                            // O portão fechou entre o passo e a consulta: volta a agenda anterior.
                            proxima = proximaSemAbertura;
                            gatilho = gatilhoSemAbertura;
                            continue;
                        }
                        // Success means the recorded last check actually changed. An unchanged or
                        // null timestamp counts as a failure and keeps the network retry armed.
                        var consultou = estado.UltimaConsulta is { } nova && nova != antes;
                        _ultimaFalhou = !consultou;
                        proxima = AgendaDaConsulta.Proxima(DateTimeOffset.UtcNow, !consultou, Random.Shared.NextDouble());
                        // A download retry is only scheduled when the check succeeded but left the
                        // phase at "erro". Otherwise any pending retry is dropped.
                        proximoDownload = consultou && estado.Fase == "erro"
                            ? DateTimeOffset.UtcNow + AgendaDaConsulta.RecuoDepoisDeFalha
                            : null;
                        _diario(consultou
                            ? "ATUALIZACAO consulta automática ok (" + gatilho + "): " + Resultado(estado) + " — próxima a partir de " + Hora(proxima)
                            : "ATUALIZACAO consulta automática falhou (" + gatilho + ") — não conta como consulta; nova tentativa às " + Hora(proxima) + " ou quando a rede voltar");
                        gatilho = "agenda";
                    }
                    else if (proximoDownload is { } recua)
                    {
                        // Um download que falhou só é retomado depois do recuo.
                        if (agora >= recua)
                        {
                            var estado = await _orquestrador.ContinuarDownloadAsync(ct);
                            proximoDownload = estado.Fase == "erro" ? DateTimeOffset.UtcNow + AgendaDaConsulta.RecuoDepoisDeFalha : null;
                        }
                    }
                    _orquestrador.AplicarPortao();
                    // A timeout returns false and reads no bits. Exchange takes all pending
                    // requests at once and resets them to 0.
                    var esperado = await _acordar.WaitAsync(PassoDoPortao, ct)
                        ? Interlocked.Exchange(ref _pedidos, 0) : 0;
                    if ((esperado & PedidoBaixar) != 0)
                    {
                        // A download request runs on the next pass, since its time is already due.
                        // If a check already succeeded today, the scheduled check moves to the
                        // next day and the failure flag is cleared, so a network return does not
                        // trigger another one.
                        proximoDownload = DateTimeOffset.UtcNow;
                        if (AgendaDaConsulta.JaConsultouHoje(DateTimeOffset.UtcNow, _orquestrador.Retrato().UltimaConsulta))
                        {
                            _ultimaFalhou = false;
                            proxima = AgendaDaConsulta.NoDiaSeguinte(DateTimeOffset.UtcNow, Random.Shared.NextDouble());
                        }
                    }
                    // While an open check is pending, another open request is ignored. Otherwise
                    // it would overwrite the saved schedule with "now".
                    if ((esperado & PedidoAoAbrir) != 0 && !daAbertura
                        && AgendaDaConsulta.DeveConsultarAoAbrir(
                            DateTimeOffset.UtcNow, _orquestrador.Retrato().UltimaConsulta, _ultimaFalhou))
                    {
                        proximaSemAbertura = proxima;
                        gatilhoSemAbertura = gatilho;
                        proxima = DateTimeOffset.UtcNow;
                        gatilho = "abertura";
                        daAbertura = true;
                    }
                    // Network retries are spaced from the last attempt. For example, an attempt at
                    // 10:00 ignores a network return at 10:01 but acts on one at 10:02 or later.
                    if ((esperado & PedidoRede) != 0 && _ultimaFalhou && DateTimeOffset.UtcNow - ultimaTentativa >= IntervaloMinimoPelaRede)
                    {
                        proxima = DateTimeOffset.UtcNow;
                        gatilho = "rede voltou";
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // cancelamento do próprio desligamento
                    return;
                }
                catch (Exception erro)
                {
                    // O laço não morre por uma passada ruim.
                    _diario("ATUALIZACAO laço continuou depois de " + erro.GetType().Name + ": " + erro.Message);
                    // After an unexpected error the next check is pushed back by the failure
                    // backoff.
                    proxima = DateTimeOffset.UtcNow + AgendaDaConsulta.RecuoDepoisDeFalha;
                    try { await Task.Delay(PassoDoPortao, ct); }
                    catch (OperationCanceledException) { return; }
                }
            }
        }
        finally
        {
            // The event is static. Without removal it keeps this instance referenced and keeps
            // firing after shutdown.
            NetworkChange.NetworkAvailabilityChanged -= AoMudarARede;
        }
    }

    // Hora local, a mesma que o cliente lê nos utilitários.
    private static string Hora(DateTimeOffset t) => t.ToLocalTime().ToString("dd/MM HH:mm");

    /// <summary>A linha do resultado da consulta no diário.</summary>
    internal static string Resultado(RetratoDaAtualizacao r)
    {
        var situacao = r.Situacao;
        // A null generation is shown as "sem manifesto aceito", not as a number.
        var geracao = r.Geracao is { } n ? $"geração {n}" : "sem manifesto aceito";
        return situacao.Tipo switch
        {
            TipoDaSituacao.DisponivelOpcional => $"versão nova disponível (build {situacao.BuildDisponivel}, opcional) · {geracao}",
            TipoDaSituacao.ObrigatoriaEmBreve => $"versão nova disponível (build {situacao.BuildDisponivel}, obrigatória a partir de {situacao.ObrigatoriaDesde:dd/MM}) · {geracao}",
            TipoDaSituacao.Obrigatoria => $"atualização OBRIGATÓRIA (build {situacao.BuildDisponivel}) · {geracao}",
            _ => $"em dia (build {situacao.BuildInstalado}) · {geracao}",
        };
    }

    /// <summary>Responde o pipe compartilhado (comandos <c>atualizacao-*</c>) que os utilitários
    /// consultam em vez de ler em disco e consultar pela própria conta.</summary>
    internal AgentResponse Tratar(AgentRequest pedido)
    {
        switch (pedido.Command)
        {
            case "atualizacao-estado":
                return Responder(_orquestrador.Retrato());
            case "atualizacao-ao-abrir":
                // O ciclo decide depois, com o portão, se a abertura consulta de verdade.
                Pedir(PedidoAoAbrir);
                return Responder(_orquestrador.Retrato());
            case "atualizacao-verificar":
                try
                {
                    // Só conta como consulta a que de fato atualizou o registro.
                    var antes = _orquestrador.Retrato().UltimaConsulta;
                    // This blocks the pipe request until the check finishes.
                    // CancellationToken.None means shutdown does not cut it short.
                    var estado = _orquestrador.VerificarAsync(CancellationToken.None).GetAwaiter().GetResult();
                    _diario(estado.UltimaConsulta is { } u && u != antes
                        ? "ATUALIZACAO consulta manual ok (Verificar atualizações): " + Resultado(estado)
                        : "ATUALIZACAO consulta manual falhou (Verificar atualizações) — não conta como consulta");
                    // A download is requested after every manual check, whether or not it
                    // succeeded. The loop decides what there is to fetch.
                    Pedir(PedidoBaixar);
                    return Responder(estado);
                }
                catch (Exception erro) when (erro is not OutOfMemoryException)
                {
                    return AgentResponse.Failure("par", $"A verificação falhou ({erro.GetType().Name}).");
                }
            case "atualizacao-adiar":
                return Responder(_orquestrador.Adiar());
            case "atualizacao-preparar":
                var preparacao = _orquestrador.PrepararInstalacao(_armazem.Pasta);
                var estadoPreparar = _orquestrador.Retrato();
                // Sem instalador pronto para uma versão que pode ser instalada, o download é pedido.
                if (!preparacao.Pronta && estadoPreparar.Situacao.BuildDisponivel is not null
                    && estadoPreparar.Situacao.PodeInstalar && !estadoPreparar.InstaladorPronto)
                    Pedir(PedidoBaixar);
                return Responder(estadoPreparar, preparacao);
            default:
                return AgentResponse.Failure("uso", "Comando desconhecido: " + pedido.Command);
        }
    }

    /// <summary>O mapeamento do retrato (e da preparação, quando houver) para a resposta do pipe.</summary>
    internal static AgentResponse Responder(RetratoDaAtualizacao r, PreparacaoDaInstalacao? p = null)
    {
        var s = r.Situacao;
        var tipo = s.Tipo switch
        {
            TipoDaSituacao.DisponivelOpcional => "disponivel",
            TipoDaSituacao.ObrigatoriaEmBreve => "obrigatoria-em-breve",
            TipoDaSituacao.Obrigatoria => "obrigatoria",
            _ => "em-dia",
        };
        var e = new AgentAtualizacaoPayload(
            r.Canal,
            tipo,
            s.BuildInstalado, s.BuildDisponivel, s.VersaoDisponivel, s.Notas,
            s.RemotoBloqueado, s.AplicativoBloqueado, s.Motivo, s.Mensagem, s.ObrigatoriaDesde,
            s.PodeAdiar, s.PodeInstalar, s.PorQueNaoPodeInstalar,
            r.MostrarAviso, r.AdiadoAte, r.Fase, r.Baixado, r.Total,
            r.Erro, r.UltimaConsulta, r.InstaladorPronto,
            p is { Pronta: true } ? p.Instalador : null,
            p is { Pronta: true } ? p.Argumentos : null,
            p is { Pronta: false } ? p.Motivo : null,
            s.Recurso);
        // The response succeeds when there is no preparation or it is ready. A preparation that is
        // not ready becomes a "uso" failure carrying its reason, with the payload still attached.
        return new AgentResponse(
            p is not { Pronta: false }, p is { Pronta: false } ? "uso" : null,
            p is { Pronta: false } ? p.Motivo : null,
            null, null, null, null, null,
            null, null, null, null, null,
            null, null, null, null, null,
            null, null, null, null, null,
            e, null);
    }

}
