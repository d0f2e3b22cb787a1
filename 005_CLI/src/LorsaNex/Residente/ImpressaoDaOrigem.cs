/*
 * Serves the sending side of remote printing: it lists the devices that can take a print, asks a
 * chosen device for its printers, and starts and tracks print jobs, all reached through Tratar,
 * which dispatches on the request's command name. Roster, naming, print capability and session
 * lookup come in as delegates. Dialing is attached later through LigarDiscagem, and until then
 * only existing sessions can be used. The printer query retries within a shared time budget and
 * turns every failure into a fixed reason code. A print request is validated, stored as a job in a
 * concurrent map, and carried out on a background task that overwrites the job's state, which
 * callers poll by id.
 */
namespace LorsaNex.Residente;

using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using LorsaNex.Conta;
using LorsaNex.Ipc;
using LorsaNex.Par;

/// <summary>
/// O lado de CÁ da impressão remota: a lista que a janela pinta, a consulta ao aparelho e o
/// trabalho que acompanha o envio. NADA aqui nasce do que o aparelho do outro lado diz — o nome e os
/// autorizados vêm do roster já cruzado, e a ESCOLHA do aparelho chega como identificador que bate com esse
/// cruzamento.
/// </summary>
/// <remarks>
/// A consulta reaproveita a sessão de impressão existente com o aparelho; se não houver,
/// DISCA no momento. O envio manda o arquivo até o aparelho escolhido, que o entrega na impressora dele.
/// </remarks>
internal sealed class ImpressaoDaOrigem
{
    /// <summary>
    /// Snapshot of one job as callers poll it. Fase is the phase code and Texto the user-facing
    /// line. Terminal means no further change follows. PodeTentarDeNovo is set only for the
    /// cancelled and failed outcomes. JobId carries the remote device's job number when the outcome
    /// supplies one, otherwise 0.
    /// </summary>
    private sealed record Trabalho(
        string Fase,
        string Texto,
        bool Terminal,
        bool PodeTentarDeNovo,
        uint JobId);

    private readonly Func<IReadOnlyList<string>> _autorizados;
    private readonly Func<string, string> _nomeDe;
    private readonly Func<string, bool> _imprime;
    /// <summary>
    /// Looks up the current print session for a peer id. Both session helpers call it again after
    /// dialing, because they do not use the dial result as the session.
    /// </summary>
    private readonly Func<string, ImpressaoNoPar?> _sessao;
    /// <summary>
    /// A null result is treated as an empty string before canonicalising.
    /// </summary>
    private readonly Func<string?> _eu;
    private readonly EnviadorParaAparelhos _enviador;
    /// <summary>
    /// Not readonly and not set by the constructor. It stays null until LigarDiscagem runs, and
    /// until then both session helpers give up without dialing.
    /// </summary>
    private Func<string, CancellationToken, Task<ITransporteDoPar?>>? _discar;
    private readonly Action<string>? _registrar;
    private readonly ClienteDeImpressao _cliente;

    /// <summary>
    /// Job states keyed by print id. The map is concurrent because background ConduzirAsync tasks
    /// write entries while Tratar reads them.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Trabalho> _trabalhos = new();

    internal ImpressaoDaOrigem(
        Func<IReadOnlyList<string>> autorizados,
        Func<string, string> nomeDe,
        Func<string, bool> imprime,
        Func<string, ImpressaoNoPar?> sessao,
        Func<string?> eu,
        EnviadorParaAparelhos enviador,
        Action<string>? registrar = null)
    {
        _eu = eu;
        _autorizados = autorizados;
        _nomeDe = nomeDe;
        _imprime = imprime;
        _sessao = sessao;
        _enviador = enviador;
        _registrar = registrar;
        _cliente = new ClienteDeImpressao(registrar);
    }

    /// <summary>Os destinos oferecidos: autorizados que imprimem, MENOS o próprio aparelho.</summary>
    internal IReadOnlyList<AgentDestinoDeImpressao> Destinos()
    {
        // This id and every roster id both go through IdDoFio.Canonico, and the comparison ignores
        // case, so the self check compares like with like.
        string eu = IdDoFio.Canonico(_eu() ?? "");
        // Ids that differ only in letter case collapse to one entry; for example, "AB12" and
        // "ab12" count once.
        var autorizados = _autorizados()
            .Select(IdDoFio.Canonico)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Drops this device and any peer whose _imprime returns false, then sorts by display name,
        // ignoring case in the current culture.
        var oferecidos = autorizados
            .Where(par => !string.Equals(par, eu, StringComparison.OrdinalIgnoreCase) && _imprime(par))
            .Select(par => new AgentDestinoDeImpressao(par, _nomeDe(par)))
            .OrderBy(d => d.Nome, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        // Logs every authorised peer, including the excluded ones, with the reason it was or was
        // not offered and whether a session exists.
        string mapa = string.Join(" · ", autorizados.Select(par =>
            $"{Curto(par)} {(string.Equals(par, eu, StringComparison.OrdinalIgnoreCase) ? "este-computador" : _imprime(par) ? "imprime_v1" : "sem-imprime_v1")} sessao={(_sessao(par) is { } s ? "sim sid=" + s.Sid8 + " canal=" + s.EstadoDoCanal : "nao")}"));
        _registrar?.Invoke(
            $"IMPRESSAO — destinos: eu={Curto(eu)} autorizados={autorizados.Count} oferecidos={oferecidos.Count} · {mapa}");
        return oferecidos;
    }

    /// <summary>
    /// Takes the first eight characters for logs; ids shorter than eight come back whole instead of
    /// throwing.
    /// </summary>
    private static string Curto(string id) => id[..Math.Min(8, id.Length)];

    /// <summary>Liga a discagem usada quando ainda não há sessão com o aparelho.</summary>
    internal void LigarDiscagem(Func<string, CancellationToken, Task<ITransporteDoPar?>> discar) => _discar = discar;

    /// <summary>
    /// Devolve a sessão de impressão com o parceiro nomeado, com o canal aberto. Sem sessão pronta, disca
    /// dentro do prazo recebido. A falha NOMEIA uma causa em vocabulário fixo: não há discagem ligada; o
    /// aparelho não foi alcançado; a conexão não ficou pronta.
    /// </summary>
    private async Task<(ImpressaoNoPar? Sessao, string Motivo)> SessaoProntaAsync(string par, CancellationToken prazo)
    {
        string nome = IdDoFio.Canonico(par);
        ImpressaoNoPar? atual = _sessao(nome);
        // A session is reused only when its channel is open. A session with a closed channel falls
        // through to a new dial.
        if (atual is { CanalAberto: true })
        {
            return (atual, "");
        }

        if (_discar is null)
        {
            _registrar?.Invoke(
                $"IMPRESSAO — sem discagem ligada para {Curto(nome)}; {(atual is null ? "sem sessão" : "sessão sid=" + atual.Sid8 + " com canal " + atual.EstadoDoCanal)}.");
            // With no dialer, the reason separates having no session at all from having a session
            // whose channel is not open.
            return (null, atual is null ? MotivoSemDiscagem : MotivoConexaoNaoPronta);
        }

        _registrar?.Invoke(atual is null
            ? $"IMPRESSAO — sem sessão com {Curto(nome)}; discando."
            : $"IMPRESSAO — sessão com {Curto(nome)} sid={atual.Sid8} com canal {atual.EstadoDoCanal}; discando de novo.");
        // Times the dial for the logs only; the deadline itself comes from the prazo token.
        var discagem = Stopwatch.StartNew();
        ITransporteDoPar? transporte;
        try
        {
            // Cancellation of prazo surfaces as OperationCanceledException and is reported as
            // unreachable, the same as any other dial error.
            transporte = await _discar(nome, prazo).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            _registrar?.Invoke($"IMPRESSAO — discagem para {Curto(nome)} sem conclusão em {discagem.ElapsedMilliseconds} ms (orçamento da consulta).");
            return (null, MotivoNaoAlcancavel);
        }
        catch (Exception erro)
        {
            _registrar?.Invoke(
                $"IMPRESSAO — discagem para {Curto(nome)} falhou ({erro.GetType().Name}).");
            return (null, MotivoNaoAlcancavel);
        }

        // A null transport means the dial reached nothing. Otherwise the session is read again
        // through _sessao, because the transport is not itself a print session.
        ImpressaoNoPar? pronta = transporte is null ? null : _sessao(nome);
        long decorrido = discagem.ElapsedMilliseconds;
        if (pronta is null)
        {
            _registrar?.Invoke($"IMPRESSAO — discagem para {Curto(nome)} em {decorrido} ms: {(transporte is null ? "não alcançável" : "conexão sid=" + Curto(transporte.Sid) + " sem sessão de impressão")}.");
            return (null, MotivoNaoAlcancavel);
        }

        // A session whose channel is still closed ends the attempt without another dial, even when
        // it is the same session seen before dialing.
        if (!pronta.CanalAberto)
        {
            _registrar?.Invoke($"IMPRESSAO — discagem para {Curto(nome)} em {decorrido} ms devolveu sid={pronta.Sid8}{(ReferenceEquals(pronta, atual) ? " (a MESMA)" : "")} com canal {pronta.EstadoDoCanal}; conexão não pronta, sem nova discagem.");
            return (null, MotivoConexaoNaoPronta);
        }
        _registrar?.Invoke($"IMPRESSAO — discagem para {Curto(nome)} em {decorrido} ms: sessão pronta sid={pronta.Sid8}.");

        return (pronta, "");
    }

    /// <summary>A sessão de impressão com o aparelho; sem sessão, disca uma vez.</summary>
    private async Task<ImpressaoNoPar?> SessaoAsync(string par)
    {
        // Unlike SessaoProntaAsync, this returns any existing session without checking whether its
        // channel is open.
        if (_sessao(par) is { } sessao)
        {
            return sessao;
        }
        if (_discar is null)
        {
            return null;
        }
        ImpressaoNoPar? pronta;
        try
        {
            // The whole query budget bounds this single dial.
            using var prazo = new CancellationTokenSource(OrcamentoDaConsulta);
            // WaitAsync stops waiting at the deadline even if the dialer ignores the token. After
            // a non-null transport, the session is read through _sessao using par as given.
            pronta = await _discar(IdDoFio.Canonico(par), prazo.Token).WaitAsync(prazo.Token).ConfigureAwait(false) is null
                ? null
                : _sessao(par);
        }
        catch (Exception erro)
        {
            // Any exception, including the timeout's cancellation, yields null, and Imprimir then
            // reports the device as unreachable.
            _registrar?.Invoke($"IMPRESSAO — discagem para {Curto(IdDoFio.Canonico(par))} falhou ({erro.GetType().Name}).");
            return null;
        }
        _registrar?.Invoke($"IMPRESSAO — discagem para {Curto(IdDoFio.Canonico(par))}: {(pronta is null ? "sem sessão" : "sessão pronta")}.");
        return pronta;
    }

    // Motivos da consulta SEM resposta.
    internal const string MotivoSemDiscagem = "sem-discagem";
    /// <summary>
    /// Apart from plan-gate reasons, these are the only values ImpressorasAsync puts in the Motivo
    /// of a "sem-resposta" payload.
    /// </summary>
    internal const string MotivoNaoAlcancavel = "nao-alcancavel";
    internal const string MotivoConexaoNaoPronta = "conexao-nao-pronta";
    internal const string MotivoNaoEnviada = "nao-enviada";
    internal const string MotivoSemRespostaNoPrazo = "sem-resposta-no-prazo";

    // Códigos de recusa do outro lado que o aparelho CONHECE. Um código fora da tabela
    // cai em recusa genérica — o vocabulário do contrato nasce aqui, nunca do que o aparelho diz cru.
    internal const string RecusaImpressaoDesligada = "impressao-desligada";
    /// <summary>
    /// Refusal byte 1 maps to RecusaImpressaoDesligada, 2 maps to this code, and any other nonzero
    /// byte maps to RecusaOutra.
    /// </summary>
    internal const string RecusaNaoAutorizado = "nao-autorizado";
    internal const string RecusaOutra = "recusado";

    /// <summary>Orçamento TOTAL da consulta, somadas todas as tentativas.</summary>
    internal static TimeSpan OrcamentoDaConsulta { get; set; } = TimeSpan.FromSeconds(15);

    /// <summary>Menor trecho de orçamento que ainda vale UMA NOVA TENTATIVA.</summary>
    internal static TimeSpan MinimoParaNovaTentativa { get; set; } = TimeSpan.FromSeconds(3);

    /// <summary>Número máximo de tentativas por consulta.</summary>
    internal static int MaximoDeTentativas => 2;

    /// <summary>
    /// Pergunta ao aparelho quais impressoras ele oferece, dentro do orçamento da consulta e com até
    /// <see cref="MaximoDeTentativas"/> tentativas.
    /// </summary>
    internal async Task<AgentImpressorasDoParPayload> ImpressorasAsync(string par)
    {
        string nome = IdDoFio.Canonico(par);
        string texto = Curto(nome);
        var relogio = Stopwatch.StartNew();
        // Stays as the reason when the loop ends without setting a more specific one.
        string motivo = MotivoSemRespostaNoPrazo;
        int tentativas = 0;
        // Each pass checks the plan gate and the budget, secures a session, bounds the call and
        // sends the query. Unsent or unanswered queries continue to the next pass; answers and
        // session failures leave the loop.
        for (int tentativa = 1; tentativa <= MaximoDeTentativas; tentativa++)
        {
            // Read again on every attempt. A non-null value stops the query before any dial, with
            // a reason derived from the plan.
            var policy = PortaoDoPlano.Negado;
            if (policy is not null)
            {
                motivo = AgentBuscaPeloParPayload.MotivoPeloPlano(policy.Motivo);
                break;
            }
            TimeSpan sobrou = OrcamentoDaConsulta - relogio.Elapsed;
            // A second attempt needs at least MinimoParaNovaTentativa left. For example, with a 15
            // s budget and 13 s spent, 2 s remain, which is under 3 s, so the loop ends with the
            // previous attempt's reason.
            if (tentativa > 1 && sobrou < MinimoParaNovaTentativa)
            {
                _registrar?.Invoke(
                    $"IMPRESSAO — consulta a {texto}: sem nova tentativa (restam {Math.Max(0, (long)sobrou.TotalMilliseconds)} ms do orçamento).");
                break;
            }
            tentativas = tentativa;
            // A negative remainder is clamped to zero, which gives an already-cancelled token, so
            // the dial fails at once instead of the constructor throwing on a negative timeout.
            using var fila = new CancellationTokenSource(sobrou > TimeSpan.Zero ? sobrou : TimeSpan.Zero);
            var (sessao, detalhe) = await SessaoProntaAsync(nome, fila.Token).ConfigureAwait(false);
            if (sessao is null)
            {
                // Session failures are not retried; the reason from SessaoProntaAsync becomes the
                // final one.
                motivo = detalhe;
                break;
            }
            // O orçamento é medido de novo depois da discagem: a tentativa gasta só o que sobrou dele.
            sobrou = OrcamentoDaConsulta - relogio.Elapsed;
            // The call gets the smaller of the remaining budget and the client's own deadline. For
            // example, with 4 s left and a longer client deadline, 4 s is used.
            var folga = sobrou < ClienteDeImpressao.PrazoDaConsulta ? sobrou : ClienteDeImpressao.PrazoDaConsulta;
            if (folga <= TimeSpan.Zero)
            {
                motivo = MotivoSemRespostaNoPrazo;
                break;
            }
            Guid pedido = Guid.NewGuid();
            // The first eight hex digits of the request id tag this attempt's log lines.
            string consulta = pedido.ToString()[..8];
            _registrar?.Invoke($"IMPRESSAO — consulta {consulta} → {texto} tentativa {tentativa}/{MaximoDeTentativas} sid={sessao.Sid8} canal={sessao.EstadoDoCanal}");
            var chamada = Stopwatch.StartNew();
            var resultado = await _cliente.ConsultarAsync(sessao, pedido, folga).ConfigureAwait(false);
            long decorrido = chamada.ElapsedMilliseconds;
            // The request never left, so a later attempt may still get through. The reason is kept
            // in case none does.
            if (resultado.Situacao == ClienteDeImpressao.SituacaoDaConsulta.NaoEnviada)
            {
                _registrar?.Invoke($"IMPRESSAO — não enviada {consulta}: canal {sessao.EstadoDoCanal}");
                motivo = MotivoNaoEnviada;
                continue;
            }
            // The query was sent but got no answer within folga, and it is retried like an unsent
            // one.
            if (resultado.Resposta is not { } r)
            {
                _registrar?.Invoke($"IMPRESSAO — sem resposta {consulta} em {decorrido} ms");
                motivo = MotivoSemRespostaNoPrazo;
                continue;
            }

            AgentImpressorasDoParPayload lista;
            // Any nonzero refusal code means there is no list: the payload carries the mapped code
            // and an empty printer list.
            if (r.Recusa != 0)
            {
                string recusa = CodigoDaRecusa(r.Recusa);
                _registrar?.Invoke($"IMPRESSAO — resposta {consulta} em {decorrido} ms: recusa {recusa}");
                lista = new AgentImpressorasDoParPayload("recusou", recusa, []);
            }
            else
            {
                _registrar?.Invoke($"IMPRESSAO — resposta {consulta} em {decorrido} ms: {r.Lista.Count} impressoras");

                string situacao = "lista";
                string motivoLista = "";
                var impressoras = new List<AgentImpressoraDoPar>();
                // Only each remote printer's name and default flag reach the payload.
                impressoras.AddRange(r.Lista.Select(i => new AgentImpressoraDoPar(i.Nome, i.EhPadrao)));
                lista = new AgentImpressorasDoParPayload(situacao, motivoLista, impressoras);
            }
            _registrar?.Invoke(
                $"IMPRESSAO — consulta a {texto}: {lista.Situacao}{(lista.Motivo.Length > 0 ? " " + lista.Motivo : "")} total {relogio.ElapsedMilliseconds} ms em {tentativas} tentativa(s)");
            // An answer, including a refusal, ends the query at once, so refusals are never
            // retried.
            return lista;
        }

        _registrar?.Invoke(
            $"IMPRESSAO — consulta a {texto}: sem-resposta {motivo} total {relogio.ElapsedMilliseconds} ms em {tentativas} tentativa(s)");
        // Reached when attempts run out, the budget is too short, the plan gate denies, or a
        // session cannot be made ready.
        return new AgentImpressorasDoParPayload("sem-resposta", motivo, []);
    }

    private static string CodigoDaRecusa(byte recusa) => recusa switch
    {
        1 => RecusaImpressaoDesligada,
        2 => RecusaNaoAutorizado,
        _ => RecusaOutra
    };

    /// <summary>
    /// Aceita PDF, JPEG ou PNG, registra o trabalho e o conduz em segundo plano até o outro aparelho. A
    /// resposta sai antes que o arquivo termine de viajar; o andamento se lê pelo trabalho.
    /// </summary>
    internal AgentResponse Imprimir(AgentRequest r)
    {
        var policy = PortaoDoPlano.Negado;
        // Only a denial that carries a text refuses the request here, before any dial.
        if (policy is { Texto: { } negado })
        {
            return AgentResponse.Failure("par", negado);
        }
        // A missing device id and having no session after at most one dial both give the
        // unreachable message. This line waits synchronously, for up to the query budget.
        if (r.ImpressaoPar is not { Length: > 0 } nomeEscolhido || SessaoAsync(nomeEscolhido).GetAwaiter().GetResult() is not { } sessao)
        {
            return AgentResponse.Failure("par", "Esse aparelho não está alcançável agora.");
        }
        // A impressora ESCOLHIDA é obrigatória.
        if (r.ImpressaoImpressora is not { Length: > 0 })
        {
            return AgentResponse.Failure("uso", "Escolha a impressora.");
        }
        // Missing copies default to 1.
        int copias = r.ImpressaoCopias ?? 1;
        // The range test runs before the narrowing cast, so for example 70000 is rejected rather
        // than wrapping to 4464. CopiasValidas then judges the ushort value.
        if (copias is < 0 or > ushort.MaxValue || !ImpressaoRemota.CopiasValidas(unchecked((ushort)copias)))
        {
            return AgentResponse.Failure("uso", "O número de cópias precisa ficar entre 1 e 99.");
        }
        // Exactly one source is required: a local path, or a key for a file already on the other
        // device.
        bool interno = r.ImpressaoCaminho is { Length: > 0 };
        bool pelaChave = r.ImpressaoChave is { Length: > 0 };
        if (interno && pelaChave)
        {
            return AgentResponse.Failure("uso", "O pedido trouxe duas origens para o mesmo arquivo.");
        }
        if (!interno && !pelaChave)
        {
            return AgentResponse.Failure("uso", "O pedido não trouxe o arquivo.");
        }
        // The second argument is the chosen device only for key requests. A result of
        // ArquivoEstaEmOutroAparelho refuses the request.
        if (EscolhaDoFluxo.Para(interno, pelaChave ? nomeEscolhido : null, r.ImpressaoChave, nomeEscolhido)
            == EscolhaDoFluxo.Fluxo.ArquivoEstaEmOutroAparelho)
        {
            return AgentResponse.Failure("uso",
                "Este arquivo está em outro aparelho. Por enquanto, traga-o para este aparelho e mande imprimir de novo.");
        }

        // The extension of ImpressaoNome decides when a name is given; otherwise the path or key
        // decides. Matching ignores case, so "Foto.JPEG" gives 2, and 0 means unsupported.
        byte formato = FormatoPelo(interno ? r.ImpressaoCaminho! : r.ImpressaoChave!, r.ImpressaoNome);
        if (formato == 0)
        {
            return AgentResponse.Failure("uso", "Por enquanto dá para imprimir PDF, JPEG e PNG.");
        }
        // This cast cannot wrap, because copias passed the range test above.
        ushort qtde = unchecked((ushort)copias);

        var id = Guid.NewGuid();
        // The job is stored before the background task starts, so Ler(id) below always finds it
        // and the caller gets an id to poll.
        _trabalhos[id] = new Trabalho("enviando", "Mandando o pedido…", false, false, 0);
        // Not awaited: the response returns while the work runs, and progress is visible only
        // through _trabalhos.
        _ = Task.Run(() => ConduzirAsync(sessao, id, r, r.ImpressaoImpressora!, qtde, formato));

        // The job payload goes in the eighteenth argument of AgentResponse, and the other optional
        // arguments stay null.
        return new AgentResponse(
            true, null, null, null, null, null, null, null, null, null,
            null, null, null, null, null, null, null, Ler(id), null, null,
            null, null, null, null, null);
    }

    private async Task ConduzirAsync(
        ImpressaoNoPar sessao,
        Guid printId,
        AgentRequest r,
        string impressora,
        ushort copias,
        byte formato)
    {
        try
        {
            ClienteDeImpressao.Desfecho desfecho;
            // A key means the other device already holds the file, so only the key and the size
            // travel.
            if (r.ImpressaoChave is { Length: > 0 } chave)
            {
                // O outro aparelho JÁ TEM o arquivo: aqui não trafega um byte.
                _trabalhos[printId] = new Trabalho("processando", "Preparando no outro aparelho…", false, false, 0);
                // A missing or negative size becomes 0 before the unchecked cast, so the ulong
                // never comes from a negative value.
                desfecho = await _cliente.ImprimirLocalAsync(
                    sessao, printId, chave, unchecked((ulong)Math.Max(0L, r.ImpressaoTamanho ?? 0L)),
                    impressora, copias, formato).ConfigureAwait(false);
            }
            else
            {
                string caminho = r.ImpressaoCaminho!;
                _trabalhos[printId] = new Trabalho("enviando", "Enviando o arquivo…", false, false, 0);
                // The transfer gets its own new GUID, separate from the print id. The displayed
                // name falls back to the path's file name.
                desfecho = await _cliente.ImprimirTransferindoAsync(
                    sessao, _enviador, printId, Guid.NewGuid(), caminho,
                    r.ImpressaoNome ?? Path.GetFileName(caminho),
                    impressora, copias, formato).ConfigureAwait(false);
            }
            // The final state replaces the in-progress one, and this method writes nothing after
            // it.
            _trabalhos[printId] = Desfecho(desfecho);
        }
        catch (Exception erro)
        {
            _registrar?.Invoke($"IMPRESSAO — origem falhou ({erro.GetType().Name}).");
            // Any exception ends the job as uncertain, terminal and not retryable, so the job does
            // not stay in an in-progress phase.
            _trabalhos[printId] = new Trabalho("incerto", "Não deu para confirmar. Veja a impressora antes de mandar de novo.", true, false, 0);
        }
    }

    /// <summary>
    /// No answer gives "incerto". State 4 gives "entregue" and state 7 gives "incerto", and both
    /// keep JobId. State 6 gives "cancelado", and any other state gives "falhou" with the remote
    /// reason.
    /// </summary>
    private static Trabalho Desfecho(ClienteDeImpressao.Desfecho d) =>
        !d.Respondeu
            ? new Trabalho("incerto", "Não deu para confirmar. Veja a impressora antes de mandar de novo.", true, false, 0)
            : d.Estado switch
            {
                4 =>
                    new Trabalho("entregue", "Entregue à fila de impressão.", true, false, d.JobId),
                7 =>
                    new Trabalho("incerto", "Não deu para confirmar. Veja a impressora antes de mandar de novo.", true, false, d.JobId),
                6 =>
                    new Trabalho("cancelado", "O trabalho foi cancelado.", true, true, 0),
                _ =>
                    new Trabalho("falhou", Motivo(d), true, true, 0)
            };

    /// <summary>
    /// Uses the remote reason with its first letter capitalised, or a generic text when the reason
    /// is empty; for example, "fila cheia" becomes "Fila cheia".
    /// </summary>
    private static string Motivo(ClienteDeImpressao.Desfecho d) =>
        d.Motivo.Length > 0 ? PrimeiraMaiuscula(d.Motivo) : "Não deu para imprimir.";

    private static string PrimeiraMaiuscula(string t) => t.Length == 0 ? t : char.ToUpper(t[0], CultureInfo.CurrentCulture) + t[1..];

    /// <summary>
    /// Returns null for an unknown id, which Tratar turns into a failure.
    /// </summary>
    internal AgentImpressaoTrabalhoPayload? Ler(Guid printId) =>
        _trabalhos.TryGetValue(printId, out var t)
            ? new(printId.ToString(), t.Fase, t.Texto, t.Terminal, t.PodeTentarDeNovo, t.JobId)
            : null;

    /// <summary>O formato pela EXTENSÃO — de nome escolhido ou de caminho interno.</summary>
    private static byte FormatoPelo(string alvo, string? nome) =>
        Path.GetExtension(nome ?? alvo).ToLowerInvariant() switch
        {
            ".pdf" => 1,
            ".jpg" or ".jpeg" => 2,
            ".png" => 3,
            _ => 0
        };

    /// <summary>
    /// Dispatches on the command name. A successful result puts its payload in a fixed
    /// AgentResponse argument: the 16th for destinations, the 17th for the printer list and the
    /// 18th for a job. A malformed print id fails as "uso", and a well-formed but unknown one fails
    /// as "transferencia".
    /// </summary>
    internal AgentResponse? Tratar(AgentRequest r) => r.Command switch
    {
        "impressao-destinos" =>
            new AgentResponse(
                true, null, null, null, null, null, null, null, null, null,
                null, null, null, null, null, Destinos(), null, null, null, null,
                null, null, null, null, null),
        "impressao-impressoras" =>
            r.ImpressaoPar is not { Length: > 0 } p
                ? AgentResponse.Failure("uso", "Escolha o aparelho.")
                : new AgentResponse(
                    true, null, null, null, null, null, null, null, null, null,
                    null, null, null, null, null, null, ImpressorasAsync(p).GetAwaiter().GetResult(), null, null, null,
                    null, null, null, null, null),
        "impressao-imprimir" =>
            Imprimir(r),
        "impressao-trabalho" =>
            r.ImpressaoPrintId is not { Length: > 0 } id || !Guid.TryParse(id, out Guid gid)
                ? AgentResponse.Failure("uso", "Trabalho desconhecido.")
                : Ler(gid) is { } trabalho
                    ? new AgentResponse(
                        true, null, null, null, null, null, null, null, null, null,
                        null, null, null, null, null, null, null, trabalho, null, null,
                        null, null, null, null, null)
                    : AgentResponse.Failure("transferencia", "Trabalho desconhecido."),
        _ => AgentResponse.Failure("uso", "Pedido de impressão desconhecido."),
    };
}
