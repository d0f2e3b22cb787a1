/*
 * Coordinates file sends to authorized peers and incoming offers from them, and answers the
 * interface's requests through Tratar. Iniciar measures the file once and creates one Destino per
 * distinct peer. It then runs UmDestinoAsync for each Destino in the background. That task dials
 * through the delegates set by LigarDiscagem and uses the per-peer session that AoConectar stored
 * in _porPar; Estado reports its phase and counters. Incoming offers reach RecebedorDeOfertas
 * through each session's AoOfertar callback, and their progress and completions feed _chegando and
 * the counter returned by Recebimentos. Until LigarDiscagem runs, every destination ends in the
 * plan phase or "indisponivel".
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LorsaNex.Conta;
using LorsaNex.Ipc;
using LorsaNex.Par;
using LorsaNex.Walking;

namespace LorsaNex.Residente;

/// <summary>
/// O serviço no residente: mostra o que está enviando, para todos os aparelhos autorizados
/// ao mesmo tempo, e recebe arquivos de aparelhos autorizados. Atende os pedidos de envio
/// e de recebidos que chegam da interface.
/// </summary>
internal sealed class EnvioDoAgente
{
    /// <summary>
    /// Returns this device's id; Candidatos canonicalizes it to leave this device out, and each new
    /// session receives it.
    /// </summary>
    private readonly Func<string> _eu;
    private readonly Func<string, bool> _autorizadoAgora;
    private readonly Func<IEnumerable<string>> _autorizados;
    private readonly Func<string, string> _nomeDe;
    /// <summary>
    /// Tells whether a peer can receive right now; Candidatos drops ids for which it returns false.
    /// </summary>
    private readonly Func<string, bool> _recebe;
    /// <summary>
    /// Called only after the receive preference is saved, so peers learn the new state.
    /// </summary>
    private readonly Action _reanunciar;
    private readonly Action<string> _registrar;
    private readonly Func<string, string?> _nomeNaConta;
    /// <summary>
    /// Incremented with Interlocked from the receiver's completion callback and read with
    /// Volatile.Read, so it counts completions since this instance was built.
    /// </summary>
    private int _recebimentosConcluidos;
    /// <summary>
    /// Written on the receiving task and read by Recebimentos on another thread, hence volatile.
    /// </summary>
    private volatile string? _ultimoRemetente;
    private readonly RecebedorDeOfertas _recebedor;
    /// <summary>
    /// One session per canonical peer id with ordinal keys: AoConectar replaces it, AoPerder
    /// removes it only while it still belongs to the same transport, and EncerrarPeloPlano clears
    /// all of them.
    /// </summary>
    private readonly ConcurrentDictionary<string, EnvioNoPar> _porPar = new(StringComparer.Ordinal);
    /// <summary>
    /// Incoming offers still in progress, by offer id: each progress callback overwrites the pair,
    /// and the offer task's finally removes it, so Lista shows only what is still arriving.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, (long Recebidos, long Total)> _chegando = new();

    /// <summary>
    /// Resolves the data root, opens the received-files registry, reconciles it at startup, and
    /// builds the receiver whose callbacks feed _chegando and the completion counter.
    /// </summary>
    internal EnvioDoAgente(Func<string> eu, Func<string, bool> autorizadoAgora, Func<IEnumerable<string>> autorizados,
        Func<string, string> nomeDe, Func<string, bool> recebe, Action reanunciar, Action<string> registrar,
        Func<string, string?>? nomeNaConta = null, string? raizDeDados = null)
    {
        _eu = eu;
        _autorizadoAgora = autorizadoAgora;
        _autorizados = autorizados;
        _nomeDe = nomeDe;
        // O nome do remetente sai da conta primeiro; o gravado vale se a conta não responde;
        // só por último vem o nome do par.
        _nomeNaConta = nomeNaConta ?? (static _ => null);
        _recebe = recebe;
        _reanunciar = reanunciar;
        _registrar = registrar;
        Enviador = new EnviadorParaAparelhos(registrar);
        // A raiz dos dados pode vir de quem cria o residente; sem ela, vale a de fábrica.
        var raiz = raizDeDados ?? PastaDeRecebidos.Raiz;
        var pasta = PastaDeRecebidos.CaminhoEm(raiz);
        Pasta = pasta;
        Registro = new RegistroDeRecebidos(RegistroDeRecebidos.CaminhoEm(raiz), pasta, PastaDeRecebidos.TemporariosEm(raiz));
        // Reconciles with an empty list and the current time in milliseconds; only the count of
        // returned entries is logged.
        var reservados = Registro.Reconciliar(new List<string>(), Agora());
        if (reservados.Count > 0)
        {
            registrar?.Invoke($"ENVIO — reconciliados na abertura: {reservados.Count}.");
        }

        // The receiver reads the preference and free space through delegates on each offer, so
        // later changes apply without rebuilding it.
        _recebedor = new RecebedorDeOfertas(Registro, pasta, PreferenciaDeRecebimento.Permitido,
            autorizadoAgora, () => PastaDeRecebidos.EspacoLivre(pasta), nomeDe, registrar,
            aoProgredir: (id, recebidos, total) => _chegando[id] = (recebidos, total),
            aoConcluir: (_, remetenteId) =>
            {
                // Here `_` is the offer id, used to fetch the sender name saved in the registry as
                // the fallback for NomeDoRemetente.
                _ultimoRemetente = NomeDoRemetente(remetenteId, Registro.PorId(_)?.RemetenteNome);
                Interlocked.Increment(ref _recebimentosConcluidos);
            });
    }

    /// <summary>
    /// Recebimentos concluídos nesta abertura e o nome de quem mandou o último.
    /// </summary>
    internal (int Terminados, string? Ultimo) Recebimentos() =>
        (Volatile.Read(ref _recebimentosConcluidos), _ultimoRemetente);

    /// <summary>
    /// Picks the first usable name: the account's, then the saved one, then the peer name. Blank or
    /// whitespace counts as missing. For example, an id "" with saved name null yields "", and
    /// neither delegate is called.
    /// </summary>
    private string NomeDoRemetente(string remetenteId, string? nomeGravado)
    {
        var daConta = remetenteId.Length > 0 ? _nomeNaConta(remetenteId) : null;
        if (!string.IsNullOrWhiteSpace(daConta))
        {
            return daConta;
        }

        if (!string.IsNullOrWhiteSpace(nomeGravado))
        {
            return nomeGravado!;
        }

        return remetenteId.Length > 0 ? _nomeDe(remetenteId) : "";
    }

    /// <summary>
    /// UTC Unix time in milliseconds; every timestamp passed to the registry comes from here.
    /// </summary>
    private static long Agora() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>Quantos chegaram e ninguém olhou.</summary>
    internal int NaoVisualizados() => Registro.NaoVisualizados();

    internal EnviadorParaAparelhos Enviador { get; }
    internal RegistroDeRecebidos Registro { get; }
    internal string Pasta { get; }
    /// <summary>
    /// A non-null text means the plan currently denies; UmDestinoAsync then shows that text instead
    /// of a connection error.
    /// </summary>
    internal Func<string>? TextoDoPlano { get; set; } = () => PortaoDoPlano.Negado?.Texto;
    /// <summary>
    /// When set and it returns false for a peer, the incoming offer is answered with code 5 before
    /// any receiver is sought.
    /// </summary>
    internal Func<string, bool>? AdmitirOferta { get; set; }

    /// <summary>
    /// Os envios em andamento, pelo id da oferta: cada destino tem o seu, o cancelamento é
    /// por destino, e o estado que a interface lê reúne os destinos pelo id do envio.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Destino> _destinos = new();
    /// <summary>
    /// Tracks interface windows by pid; SessaoDaJanela ends the download session only when Anunciar
    /// returns true.
    /// </summary>
    private readonly JanelasDaSessao _janelas = new();

    /// <summary>
    /// State of one send to one peer. The background task writes it and Estado reads it from other
    /// threads, so the strings are volatile and the counters go through Interlocked.
    /// </summary>
    private sealed class Destino
    {
        public Destino(Guid envioId, Guid ofertaId, string par, string nome, string caminho, string arquivo)
        {
            EnvioId = envioId;
            OfertaId = ofertaId;
            Par = par;
            Nome = nome;
            Caminho = caminho;
            Arquivo = arquivo;
            // Every attempt, including a retry, starts in "conectando", which Terminou counts as
            // still running.
            Fase = "conectando";
            Motivo = "";
        }

        internal Guid EnvioId { get; }
        internal Guid OfertaId { get; }
        internal string Par { get; }
        internal string Nome { get; }
        internal string Caminho { get; }
        internal string Arquivo { get; }
        internal volatile string Fase;
        internal long Enviados;
        internal long Total;
        internal volatile string Motivo;

        /// <summary>
        /// Any phase other than the three listed counts as finished, including the plan phase and
        /// any unknown string. A new in-progress phase must be added here, or retries and the plan
        /// shutdown will treat it as done.
        /// </summary>
        internal bool Terminou => Fase != "conectando" && Fase != "oferecendo" && Fase != "enviando";
    }

    internal const string FaseDoPlano = "plano";

    /// <summary>
    /// Holds a TransferenciasEmAndamento entry for the whole attempt and always leaves Fase in a
    /// finished phase, whether the send succeeds, fails or throws.
    /// </summary>
    private async Task UmDestinoAsync(Destino d, long tamanho, byte[] sha)
    {
        using var emAndamento = Instalacao.TransferenciasEmAndamento.Entrar();
        try
        {
            // All three must hold: the dial returns a non-null transport, _porPar already has this
            // peer's session (set by AoConectar), and the producer yields a file. Only the session
            // from _porPar is used for the send.
            if (_discar is not null && await _discar(d.Par, CancellationToken.None).ConfigureAwait(false) is not null
                && _porPar.TryGetValue(d.Par, out var sessao)
                && _produtorDe?.Invoke(d.Par) is { } arquivo)
            {
                d.Fase = "oferecendo";
                // Each progress callback stores bytes sent and total and moves the phase to
                // "enviando".
                var resultado = await Enviador.EnviarAsync(sessao, arquivo, d.OfertaId, d.Caminho, d.Arquivo,
                    tamanho, sha, (e, t) =>
                    {
                        Interlocked.Exchange(ref d.Enviados, e);
                        Interlocked.Exchange(ref d.Total, t);
                        d.Fase = "enviando";
                    }).ConfigureAwait(false);
                switch (resultado)
                {
                    case ResultadoDoEnvio.Enviado e:
                        d.Fase = e.JaTinha ? "ja_tinha" : "enviado";
                        d.Motivo = "";
                        break;
                    case ResultadoDoEnvio.Recusado r:
                        d.Fase = "recusado";
                        d.Motivo = MotivoDaRecusa(r.Decisao);
                        break;
                    case ResultadoDoEnvio.Indisponivel:
                        d.Fase = "indisponivel";
                        d.Motivo = "não respondeu agora";
                        break;
                    case ResultadoDoEnvio.Cancelado:
                        d.Fase = "cancelado";
                        d.Motivo = "";
                        break;
                    case ResultadoDoEnvio.SemConfirmacao:
                        d.Fase = "sem_confirmacao";
                        d.Motivo = "enviado, mas o outro aparelho não confirmou a gravação";
                        break;
                    case ResultadoDoEnvio.Falhou f:
                        d.Fase = "falhou";
                        d.Motivo = f.Porque;
                        break;
                    default:
                        // Desfecho sem nome aqui: melhor uma falha do que uma etiqueta inventada.
                        d.Fase = "falhou";
                        d.Motivo = "desfecho inesperado";
                        break;
                }
                // A success forces Enviados to the full size so the bar reads complete. For
                // example, tamanho 5000 with a last progress of 4096 shows 5000.
                if (d.Fase is "enviado" or "ja_tinha")
                {
                    Interlocked.Exchange(ref d.Enviados, tamanho);
                }
                else if (TextoDoPlano?.Invoke() is { } textoDoCorteNoPlano)
                {
                    // Um plano que cai a meio do envio derruba o par; o motivo mostrado é o
                    // plano, não o erro de conexão que o envio apanhou.
                    d.Fase = FaseDoPlano;
                    d.Motivo = textoDoCorteNoPlano;
                }
            }
            else if (TextoDoPlano?.Invoke() is { } texto)
            {
                // Plano que acabou de cair: o texto dele nomeia o motivo, em vez de um
                // "não deu para conectar agora" que estimularia a tentar de novo.
                d.Fase = FaseDoPlano;
                d.Motivo = texto;
            }
            else
            {
                d.Fase = "indisponivel";
                d.Motivo = "não deu para conectar agora";
            }
        }
        catch (Exception ex)
        {
            d.Fase = "falhou";
            d.Motivo = "erro interno";
            _registrar?.Invoke($"ENVIO — destino {d.Par[..Math.Min(8, d.Par.Length)]} falhou ({ex.GetType().Name}).");
        }
    }

    /// <summary>
    /// Turns a refusal code into text for the interface. Any code not listed falls to the generic
    /// text; for example, 12 gives "recusado (código 12)".
    /// </summary>
    internal static string MotivoDaRecusa(byte decisao) => decisao switch
    {
        2 => "o recebimento está desligado nesse aparelho",
        3 => "não há espaço livre nesse aparelho",
        4 => "o limite do envio é 100 MB por arquivo",
        5 => "esse aparelho não reconhece este como autorizado",
        6 => "esse aparelho está recebendo este mesmo arquivo",
        7 => "o nome do arquivo não pode ser usado lá",
        8 => "a versão do Valvotra lá não recebe envios",
        9 => "conflito de identidade do envio",
        _ => $"recusado (código {decisao})",
    };

    /// <summary>
    /// Collects every destination sharing this send id, sorted by name with the current culture and
    /// ignoring case. An unknown id yields an empty list, not a failure.
    /// </summary>
    private AgentEnvioPayload Estado(Guid envioId)
    {
        var ofertaId = envioId.ToString();
        var destinos = new List<AgentDestinoDeEnvio>();
        destinos.AddRange(_destinos.Values.Where(d => d.EnvioId == envioId).OrderBy(d => d.Nome,
            StringComparer.CurrentCultureIgnoreCase).Select(d => new AgentDestinoDeEnvio(
            d.OfertaId.ToString(), d.Par, d.Nome, d.Fase,
            Interlocked.Read(ref d.Enviados), Interlocked.Read(ref d.Total), d.Motivo)));
        return new AgentEnvioPayload(ofertaId, destinos);
    }

    /// <summary>
    /// Tenta de novo um destino cujo envio já terminou: a mesma oferta segue endereçada ao
    /// mesmo par, medida de novo a partir do arquivo.
    /// </summary>
    private AgentResponse TentarDeNovo(Guid ofertaId)
    {
        if (!_destinos.TryGetValue(ofertaId, out var d) || !d.Terminou)
        {
            return AgentResponse.Failure("uso", "Esse envio não pode ser repetido agora.");
        }
        long tamanho; byte[] sha;
        try
        {
            (tamanho, sha) = EnviadorParaAparelhos.Medir(d.Caminho);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return AgentResponse.Failure("pasta", "O arquivo não está mais legível.");
        }
        // Phase, reason and sent bytes are reset before the task starts, so the returned state
        // already reads "conectando". Total keeps its previous value until the first progress
        // callback.
        d.Fase = "conectando";
        d.Motivo = "";
        Interlocked.Exchange(ref d.Enviados, 0L);
        // Fire-and-forget: the outcome is read later through Estado.
        _ = Task.Run(() => UmDestinoAsync(d, tamanho, sha));
        return new AgentResponse(true, Envio: Estado(d.EnvioId));
    }

    /// <summary>Gente autorizada que pode receber agora, menos este aparelho.</summary>
    internal IReadOnlyList<AgentCandidatoDeEnvio> Candidatos()
    {
        var eu = IdDoFio.Canonico(_eu() ?? "");
        var achados = new List<AgentCandidatoDeEnvio>();
        achados.AddRange(_autorizados()
            .Select(IdDoFio.Canonico)
            .Distinct()
            .Where(id => id != eu && _recebe(id))
            .Select(id => new AgentCandidatoDeEnvio(id, _nomeDe(id)))
            .OrderBy(c => c.Nome, StringComparer.CurrentCultureIgnoreCase));
        return achados;
    }

    // O que não sai pelo envio: o que a política de caminhos protege, salvo a pasta de
    // recebidos e a de temporários.
    internal static bool EnvioProtegido(string caminho, PathPolicy? politica = null, string? raizDosDados = null)
    {
        var motivo = (politica ?? PathPolicy.Default).Protecao(null, caminho, isDirectory: false);
        if (motivo == MotivoDeProtecao.ProcessoDoMac)
        {
            return true;
        }
        // Dentro da área protegida, a pasta de recebidos e a de temporários podem sair; a
        // raiz vem de quem dirige esta instância.
        if (motivo != MotivoDeProtecao.DiretorioDoSistema)
        {
            return false;
        }

        var raiz = raizDosDados ?? PastaDeRecebidos.Raiz;
        return !PathPolicy.EstaDentro(PastaDeRecebidos.CaminhoEm(raiz), caminho)
            && !PathPolicy.EstaDentro(PastaDeRecebidos.TemporariosEm(raiz), caminho);
    }

    /// <summary>
    /// Checks run in this order: protected path, existence, measurement, the size cap, then an
    /// empty destination list. The file is therefore read even when no peer was chosen.
    /// </summary>
    private AgentResponse Iniciar(string caminho, IReadOnlyList<string> destinos)
    {
        // Conferido aqui: o caminho vem da interface e pode apontar para arquivos do
        // programa ou de pastas protegidas.
        if (EnvioProtegido(caminho))
        {
            return AgentResponse.Failure("uso", "Este arquivo é interno do Valvotra ou de uma pasta protegida e não pode ser enviado.");
        }
        if (!File.Exists(caminho))
        {
            return AgentResponse.Failure("uso", "O arquivo não está mais neste computador.");
        }
        // O tamanho e o hash vêm de uma leitura só, neste aparelho; o outro aparelho só confere.
        long tamanho;
        byte[] sha;
        try
        {
            (tamanho, sha) = EnviadorParaAparelhos.Medir(caminho);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return AgentResponse.Failure("pasta", "Não deu para ler o arquivo neste computador.");
        }

        // The cap is 100,000,000 bytes; a file of 100,000,001 bytes is refused.
        if (tamanho > 100_000_000L)
        {
            return AgentResponse.Failure("uso", "O limite do envio é 100 MB por arquivo.");
        }
        if (destinos.Count == 0)
        {
            return AgentResponse.Failure("uso", "Escolha ao menos um aparelho.");
        }

        var envioId = Guid.NewGuid();
        var arquivo = Path.GetFileName(caminho);
        // Ids that match after canonicalization collapse into one destination. Each gets its own
        // offer id, and Total is preset so the size shows before the first progress callback.
        foreach (var par in destinos.Select(IdDoFio.Canonico).Distinct())
        {
            var d = new Destino(envioId, Guid.NewGuid(), par, _nomeDe(par), caminho, arquivo) { Total = tamanho };
            _destinos[d.OfertaId] = d;
            _ = Task.Run(() => UmDestinoAsync(d, tamanho, sha));
        }
        return new AgentResponse(true, Envio: Estado(envioId));
    }

    /// <summary>
    /// Records a download made by the app. It returns false only when the registry refuses the item
    /// for this generation, and the log reports that case as a download ending after the session. A
    /// file-system error is logged and still returns true.
    /// </summary>
    internal bool RegistrarDownload(string valvotraId, string titulo, DesfechoDaTransferencia.Recebido ok, long geracao)
    {
        try
        {
            // Whether the file sits in the temporary folder decides if the session shutdown later
            // removes it.
            var temporario = Registro.EstaNaPastaTemporaria(ok.Caminho);
            if (!Registro.DownloadDaSessao(new RegistroDeRecebidos.Item(
                Id: Guid.NewGuid().ToString(),
                Origem: RegistroDeRecebidos.Origem.PeloApp,
                RemetenteId: valvotraId,
                RemetenteNome: _nomeDe(valvotraId),
                NomeOriginal: titulo,
                NomeGravado: Path.GetFileName(ok.Caminho),
                Parcial: "",
                Tamanho: ok.Tamanho,
                Sha256: ok.Sha256,
                Estado: RegistroDeRecebidos.Estado.Recebido,
                RecebidoEm: Agora(),
                VisualizadoEm: null,
                Temporario: temporario), geracao, ok.Caminho))
            {
                _registrar?.Invoke("RECEBIDOS — download concluiu depois do fim da sessão: descartado.");
                return false;
            }
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _registrar?.Invoke($"ENVIO — não registrou o download ({ex.GetType().Name}).");
            return true;
        }
    }

    /// <summary>
    /// Both stay null until LigarDiscagem runs; UmDestinoAsync treats a missing dial as not
    /// connected.
    /// </summary>
    private Func<string, Par.ArquivoNoPar>? _produtorDe;
    private Func<string, CancellationToken, Task<Par.ITransporteDoPar?>>? _discar;

    internal void LigarDiscagem(Func<string, CancellationToken, Task<Par.ITransporteDoPar?>> discar,
        Func<string, Par.ArquivoNoPar> produtorDe)
    {
        _discar = discar;
        _produtorDe = produtorDe;
    }

    /// <summary>
    /// Builds the session for a newly connected transport. If EnvioNoPar.Criar returns null,
    /// nothing is stored and no offers from it are handled.
    /// </summary>
    internal void AoConectar(Par.ITransporteDoPar transporte, Par.ISeloDoPar? selo, Par.ArquivoNoPar? arquivo,
        Func<string, Par.ReceptorDeArquivo?> receptorDe)
    {
        // Liga o arquivo do par ao enviador, para o outro lado conseguir pedir as ofertas.
        if (arquivo is not null)
        {
            arquivo.Ofertas = Enviador;
        }

        var sessao = EnvioNoPar.Criar(transporte, _eu, selo, _registrar);
        if (sessao is null)
        {
            return;
        }

        // Each offer runs on the thread pool so the frame path isn't blocked while the file is
        // written.
        sessao.AoOfertar = (s, oferta) => _ = Task.Run(async () =>
        {
            // Entra na fila de trabalho para o desmonte esperar a gravação terminar.
            using var emAndamento = Instalacao.TransferenciasEmAndamento.Entrar();
            try
            {
                if (AdmitirOferta is { } admitir && !admitir(s.Par))
                {
                    // This is the same code that MotivoDaRecusa renders as the peer not
                    // recognizing this device as authorized.
                    s.ResponderOferta(oferta.OfertaId, 5);
                    return;
                }
                var receptor = receptorDe(s.Par);
                if (receptor is not null)
                {
                    await _recebedor.AtenderAsync(s, receptor, oferta).ConfigureAwait(false);
                }
                else
                {
                    // With no receiver for the peer, the offer is answered with code 6, which
                    // MotivoDaRecusa renders as the same file already being received.
                    s.ResponderOferta(oferta.OfertaId, 6);
                }
            }
            catch (Exception ex)
            {
                _registrar?.Invoke($"ENVIO — recebimento falhou ({ex.GetType().Name}).");
            }
            finally
            {
                // Runs on every exit path, so a failed or refused offer never lingers in the
                // arriving list.
                _chegando.TryRemove(oferta.OfertaId, out _);
            }
        });

        // Replaces any earlier session for the peer; AoPerder and AoChegarQuadro compare
        // transports so a stale one can't touch this entry.
        _porPar[IdDoFio.Canonico(transporte.Par)] = sessao;
    }

    internal void AoChegarQuadro(Par.ITransporteDoPar transporte, byte[] dados)
    {
        // Frames are passed on only to the session bound to this same transport object. Frames
        // from an older transport after a reconnection are dropped.
        if (_porPar.TryGetValue(IdDoFio.Canonico(transporte.Par), out var sessao) && ReferenceEquals(sessao.Transporte, transporte))
        {
            sessao.AoChegarQuadro(dados);
        }
    }

    internal void AoPerder(Par.ITransporteDoPar transporte)
    {
        // Só remove a sessão se ela ainda é deste transporte.
        var par = IdDoFio.Canonico(transporte.Par);
        if (_porPar.TryGetValue(par, out var sessao) && ReferenceEquals(sessao.Transporte, transporte))
        {
            // The key-and-value overload removes the entry only if it still holds this session, so
            // a session that AoConectar stored in between is not removed.
            _porPar.TryRemove(new KeyValuePair<string, EnvioNoPar>(par, sessao));
        }
    }

    /// <summary>
    /// Remove a sessão deste par sem consultar o transporte.
    /// </summary>
    internal void InvalidarPar(string par)
    {
        _porPar.TryRemove(IdDoFio.Canonico(par), out _);
    }

    /// <summary>
    /// O desmonte do plano: cancela cada destino ainda aberto explicando o motivo, e
    /// esquece as sessões dos pares.
    /// </summary>
    internal int EncerrarPeloPlano(string texto)
    {
        var encerrados = 0;
        foreach (var d in _destinos.Values)
        {
            if (d.Terminou)
            {
                continue;
            }

            d.Fase = FaseDoPlano;
            d.Motivo = texto;
            try
            {
                Enviador.Cancelar(d.OfertaId);
            }
            catch (Exception ex) when (ex is ObjectDisposedException or InvalidOperationException)
            {
                // O cancelamento é idempotente e o envio termina sozinho; o desmonte segue.
            }

            encerrados++;
        }
        // Clears every session, so later sends cannot find one until AoConectar runs again.
        _porPar.Clear();
        return encerrados;
    }

    internal int EnviosEmCurso => _destinos.Values.Count(static d => !d.Terminou);

    /// <summary>
    /// A command whose required field is missing or unparsable breaks out to the "incomplete"
    /// failure. Only IO and access errors become a "pasta" failure; any other exception reaches the
    /// caller.
    /// </summary>
    internal AgentResponse Tratar(AgentRequest r)
    {
        try
        {
            switch (r.Command)
            {
                case "arquivos-recebidos":
                    return new AgentResponse(true, ArquivosRecebidos: Lista());
                case "arquivos-recebidos-marcar":
                    if (r.RecebidoId is { } vistoId)
                    {
                        Registro.MarcarVisualizado(vistoId, Agora());
                        return new AgentResponse(true, ArquivosRecebidos: Lista());
                    }
                    break;
                case "arquivos-recebidos-excluir":
                    if (r.RecebidoId is { } idExcluir)
                    {
                        // Here ex is the registry's result, not an exception.
                        var ex = Registro.ExcluirArquivo(idExcluir, Agora());
                        return ex.Ok ? new AgentResponse(true, ArquivosRecebidos: Lista())
                            : AgentResponse.Failure("pasta", ex.Erro ?? "não foi apagado");
                    }
                    break;
                case "arquivos-recebidos-marcar-todos":
                    Registro.MarcarTodosVisualizados(Agora());
                    return new AgentResponse(true, ArquivosRecebidos: Lista());
                case "arquivos-recebidos-sessao-sair-da-conta":
                    if (r.JanelaPid is { } pidSaida)
                    {
                        // Unlike the close command, this ends the download session whatever
                        // Anunciar returns.
                        _janelas.Anunciar(pidSaida, false);
                        EncerrarSessaoDosDownloads("saída da conta");
                        return new AgentResponse(true, ArquivosRecebidos: Lista());
                    }
                    break;
                case "arquivos-recebidos-sessao-fechar":
                    if (r.JanelaPid is { } pidSessao)
                    {
                        // The request's Titulo serves as the logged reason, with a default when
                        // absent.
                        SessaoDaJanela(pidSessao, false, r.Titulo ?? "janela fechada");
                        return new AgentResponse(true, ArquivosRecebidos: Lista());
                    }
                    break;
                case "recebimento-permitir":
                    if (r.PermitirReceber is { } permitir)
                    {
                        // If the preference can't be saved, peers are not re-announced to.
                        if (!PreferenciaDeRecebimento.Definir(permitir))
                        {
                            return AgentResponse.Failure("pasta", "Não deu para gravar a preferência.");
                        }
                        // Reanuncia aos pares, para eles saberem do estado novo logo.
                        _reanunciar();
                        return new AgentResponse(true, ArquivosRecebidos: Lista());
                    }
                    break;

                case "envio-candidatos":
                    // The candidates reply carries no send id and an empty destination list.
                    return new AgentResponse(true, Envio: new AgentEnvioPayload(null, [], Candidatos()));
                case "envio-iniciar":
                    if (r.Path is { } caminho && r.Destinos is { } destinos)
                    {
                        return Iniciar(caminho, destinos);
                    }
                    break;
                case "envio-estado":
                    if (Guid.TryParse(r.EnvioId, out var envioId))
                    {
                        return new AgentResponse(true, Envio: Estado(envioId));
                    }
                    break;
                case "envio-cancelar":
                    if (Guid.TryParse(r.OfertaId, out var ofertaId))
                    {
                        // Reports success without checking that the offer exists; the
                        // destination's phase changes later, when its task sees the cancellation.
                        Enviador.Cancelar(ofertaId);
                        return new AgentResponse(true);
                    }
                    break;
                case "envio-tentar-de-novo":
                    if (Guid.TryParse(r.OfertaId, out var repetida))
                    {
                        return TentarDeNovo(repetida);
                    }
                    break;
            }
            return AgentResponse.Failure("uso", "Pedido de envio incompleto: " + r.Command);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return AgentResponse.Failure("pasta", ex.Message);
        }
    }

    /// <summary>
    /// A janela da interface entrou (ou saiu). Quando a última sai, a sessão dos downloads
    /// é encerrada.
    /// </summary>
    /// <param name="abrindo">A janela entrou: o que veio dela está sendo mostrado.</param>
    internal void SessaoDaJanela(int pid, bool abrindo, string motivo)
    {
        if (_janelas.Anunciar(pid, abrindo))
        {
            EncerrarSessaoDosDownloads(motivo);
        }
    }

    /// <summary>
    /// Encerra a sessão dos downloads: retira os temporários e registra quantos ficaram em uso.
    /// </summary>
    internal void EncerrarSessaoDosDownloads(string motivo)
    {
        // The registry answers with how many temporary files were removed and how many entries are
        // still in use; the log is written only when either is nonzero.
        var (temporarios, reservados) = Registro.EncerrarSessaoTemporaria(Agora() + 1);
        if (temporarios > 0 || reservados > 0)
        {
            _registrar?.Invoke($"RECEBIDOS — fim da sessão ({motivo}): {temporarios} temporário(s) retirado(s), {reservados} pendente(s) em uso.");
        }
    }

    /// <summary>
    /// Builds the received list and the arriving list. An origin of Envio maps to "envio" and every
    /// other origin to "download". An arriving offer not yet in the registry shows as "Arquivo"
    /// with an empty sender.
    /// </summary>
    private AgentArquivosRecebidosPayload Lista()
    {
        var itens = new List<AgentRecebidoItem>();
        itens.AddRange(Registro.ParaALista().Select(i => new AgentRecebidoItem(
            Id: i.Id, Origem: i.Origem == RegistroDeRecebidos.Origem.Envio ? "envio" : "download",
            RemetenteNome: NomeDoRemetente(i.RemetenteId, i.RemetenteNome), Nome: i.NomeOriginal, Caminho: Registro.ArquivoDe(i),
            Tamanho: i.Tamanho, RecebidoEm: i.RecebidoEm,
            Visualizado: i.VisualizadoEm is not null, Temporario: i.Temporario)));
        var chegando = new List<AgentRecebendoItem>();
        chegando.AddRange(_chegando.Select(p =>
        {
            var cadastrado = Registro.PorId(p.Key.ToString());
            return new AgentRecebendoItem(p.Key.ToString(), cadastrado?.NomeOriginal ?? "Arquivo",
                cadastrado is null ? "" : NomeDoRemetente(cadastrado.RemetenteId, cadastrado.RemetenteNome),
                p.Value.Recebidos, p.Value.Total);
        }));
        return new AgentArquivosRecebidosPayload(PreferenciaDeRecebimento.Permitido(), Registro.NaoVisualizados(), itens, chegando);
    }
}
