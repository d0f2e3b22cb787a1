using System.Diagnostics;
using System.Security.Cryptography;

namespace LorsaNex.Par;

/// <summary>
/// O agente do <b>aparelho dono da impressora</b> em ação: consulta impressoras, recebe um
/// trabalho, confere o arquivo e o registro e entrega ao spooler. Mora <b>só</b> no
/// anfitrião.
/// </summary>
internal sealed class ServicoDeImpressao
{
    /// <summary>
    /// Quantas reservas pode haver <b>em curso</b> por aparelho — reservada, recebendo,
    /// submetendo, submetida.
    /// </summary>
    internal const int ReservasPorPar = 4;

    /// <summary>Quanto vale uma reserva: <b>10 minutos</b>.</summary>
    internal static readonly TimeSpan PrazoDaReserva = TimeSpan.FromMinutes(10);

    private readonly RegistroDeImpressoes _registro;
    private readonly IExecutorDeImpressao _executor;
    private readonly Func<EscolhaDeImpressao> _preferencia;
    private readonly Func<string, bool> _autorizadoAgora;
    private readonly ResolverChave _resolverChave;
    private readonly string _raizTemporaria;
    private readonly Func<long> _agora;
    private readonly Action<string>? _registrar;

    /// <param name="resolverChave">O que fazer com a chave: o caminho do arquivo ou null.</param>
    internal ServicoDeImpressao(RegistroDeImpressoes registro, IExecutorDeImpressao executor,
        Func<EscolhaDeImpressao> preferencia, Func<string, bool> autorizadoAgora,
        ResolverChave resolverChave, string raizTemporaria,
        Func<long>? agora = null, Action<string>? registrar = null)
    {
        _registro = registro;
        _executor = executor;
        _preferencia = preferencia;
        _autorizadoAgora = autorizadoAgora;
        _resolverChave = resolverChave;
        _raizTemporaria = raizTemporaria;
        // By default the clock is UTC Unix time in milliseconds, the same unit as ReservaExpiraEm
        // and AtualizadoEm.
        _agora = agora ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        _registrar = registrar;
    }

    /// <summary>
    /// O anúncio do par: há o que oferecer? A preferência tem alguma impressora <b>e</b> ao
    /// menos uma delas aparece agora na lista do executor.
    /// </summary>
    internal bool AnunciaCapacidade()
    {
        var escolha = _preferencia();
        if (!escolha.TemAlguma)
            return false;
        try
        {
            // The device only advertises a printer that the preference allows and that the
            // executor can see right now; a listing error counts as having nothing to offer.
            return _executor.Impressoras().Any(p => escolha.Disponibiliza(p.Id));
        }
        catch (Exception e) when (e is IOException or InvalidOperationException)
        {
            return false; // não deu para enxergar
        }
    }

    // ---------------------------------------------------------------------
    // Consultar, ofertar, imprimir — o lado do anfitrião
    // ---------------------------------------------------------------------

    /// <summary>
    /// Devolve o corpo da consulta: as impressoras que o Windows lista <b>e</b> que o usuário
    /// disponibiliza. Recusa quando o par não está autorizado ou a impressão está desligada;
    /// "ligado, sem nada oferecido" sai como sucesso com lista vazia.
    /// </summary>
    internal byte[] Consultar(string par, string? correlacao = null)
    {
        var marca = correlacao ?? "-";
        if (!_autorizadoAgora(par))
        {
            _registrar?.Invoke($"IMPRESSAO — consulta {marca}: recusa nao-autorizado (fora do Livro agora)");
            return ImpressaoRemota.Impressoras(ImpressaoRemota.Recusa.NaoAutorizado, []);
        }
        var escolha = _preferencia();
        if (!escolha.Ligada)
        {
            _registrar?.Invoke($"IMPRESSAO — consulta {marca}: recusa impressao-desligada");
            return ImpressaoRemota.Impressoras(ImpressaoRemota.Recusa.ImpressaoDesligada, []);
        }
        var cronometro = Stopwatch.StartNew();
        IReadOnlyList<ImpressoraOferecida> sobressalentes;
        int enumeradas = 0;
        try
        {
            var lista = _executor.Impressoras();
            enumeradas = lista.Count;
            sobressalentes = lista.Where(p => escolha.Disponibiliza(p.Id)).ToList();
        }
        catch (Exception e) when (e is IOException or InvalidOperationException)
        {
            // A failed enumeration still answers success with an empty list; only authorization
            // and the off switch produce a refusal.
            _registrar?.Invoke($"IMPRESSAO — consulta {marca}: enumeração falhou ({e.GetType().Name})");
            sobressalentes = new List<ImpressoraOferecida>();
        }
        _registrar?.Invoke(string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"IMPRESSAO — enumeração {cronometro.ElapsedMilliseconds} ms, {enumeradas} impressoras (oferecidas {sobressalentes.Count}) consulta {marca}"));
        // The counts are logged before this cut, so the log can show more offered printers than
        // are actually sent.
        if (sobressalentes.Count > ImpressaoRemota.MaximoDeImpressoras)
            sobressalentes = sobressalentes.Take(ImpressaoRemota.MaximoDeImpressoras).ToList();
        return ImpressaoRemota.Impressoras(ImpressaoRemota.Recusa.Nenhuma, sobressalentes);
    }

    /// <summary>
    /// Recebe um <b>pedido de impressão</b> e reserva o trabalho. A repetição de um pedido já
    /// visto responde pelo registro; um pedido de cliente local é impresso na hora.
    /// </summary>
    internal Resposta Imprimir(string par, ControleDeImpressao c)
    {
        var agora = _agora();
        var validado = Validar(par, c.Impressora, c.Copias, c.Formato);
        if (validado != ImpressaoRemota.Erro.Nenhum)
            return Resposta.Falha(validado);

        var assinatura = AssinaturaDoPedido.De(c);
        var novo = new RegistroDeImpressoes.Item(
            c.PrintId.ToString("N"), par, c.Origem, assinatura.Conteudo,
            c.Impressora, c.Copias, c.Formato, ImpressaoRemota.Estado.Reservado, ImpressaoRemota.Erro.Nenhum, 0u,
            agora, agora, agora + (long)PrazoDaReserva.TotalMilliseconds, "", "", "");

        // Only the first request with this PrintId creates the item; a repeat is answered by
        // comparing its signature with the stored one.
        var (item, criado) = _registro.CriarSeAusente(novo);
        if (!criado)
        {
            // Repetição de um pedido já visto: a resposta sai do registro.
            var repete = DecisaoDeRepeticao.Decidir(item.Assinatura, item.Estado, item.Erro, assinatura);
            return new Resposta(repete.Estado, repete.Erro, item.JobId, item.Motivo);
        }

        // Uma reserva por pedido, limitada por aparelho: conta o que está <b>em curso</b>.
        if (_registro.EmCursoDoPar(par) > ReservasPorPar)
        {
            // The new item is already in the registry when the count is taken, so it counts
            // itself: with 4 jobs in progress the fifth gives 5 > 4 and its reservation is removed
            // again.
            _registro.Remover(c.PrintId);
            return Resposta.Falha(ImpressaoRemota.Erro.Ocupado,
                "há trabalhos demais em curso para este aparelho");
        }

        // Pedido de um <b>cliente local</b>: entra direto na fila do Windows.
        if (c.Origem != ImpressaoRemota.Origem.Local)
            return new Resposta(ImpressaoRemota.Estado.Reservado, ImpressaoRemota.Erro.Nenhum);

        // Only a local request gets here; a remote one stays reservado and waits for the file
        // offer.
        return ImprimirLocal(par, c, item);
    }

    /// <summary>
    /// O pedido local: resolve a chave para o arquivo, confere o tamanho esperado e submete.
    /// </summary>
    private Resposta ImprimirLocal(string par, ControleDeImpressao c, RegistroDeImpressoes.Item item)
    {
        string? caminho;
        try
        {
            caminho = _resolverChave(c.Chave);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            caminho = null;
        }
        // A key the resolver cannot resolve, or a path that no longer exists, ends the job as
        // ArquivoNaoEncontrado.
        if (caminho is null || !File.Exists(caminho))
            return Encerrar(c.PrintId, ImpressaoRemota.Erro.ArquivoNaoEncontrado);
        // A TamanhoEsperado of zero skips the size check.
        if (c.TamanhoEsperado != 0)
        {
            long tamanho;
            try
            {
                tamanho = new FileInfo(caminho).Length;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return Encerrar(c.PrintId, ImpressaoRemota.Erro.ArquivoNaoEncontrado);
            }
            if (tamanho != (long)c.TamanhoEsperado)
                return Encerrar(c.PrintId, ImpressaoRemota.Erro.ArquivoAlterado);
        }
        _registro.Mudar(c.PrintId, i => i with { EmUso = caminho });
        // Compare-and-set: if the job has already left reservado, for example after a cancel, the
        // current state is returned and nothing is submitted.
        if (!_registro.TentarTransicao(c.PrintId, ImpressaoRemota.Estado.Reservado, ImpressaoRemota.Estado.Processando, _agora()))
            return LerEstadoAtual(c.PrintId);
        return Submeter(c.PrintId);
    }

    /// <summary>
    /// A oferta do arquivo de uma reserva: confere a reserva, o prazo e o SHA, prepara o
    /// destino na área temporária e a reserva vai a <c>recebendo</c>. Até aqui <b>nada</b>
    /// foi submetido.
    /// </summary>
    internal DestinoDaOferta AoChegarOfertaDeImpressao(string par, OfertaDeImpressaoLida oferta)
    {
        var agora = _agora();
        var reserva = _registro.Por(oferta.PrintId);
        // A reservation belongs to the device that made it; an offer from another device is
        // treated as if no reservation existed.
        if (reserva is null || !string.Equals(reserva.Par, par, StringComparison.Ordinal))
            return Recusar(ImpressaoRemota.Erro.SemReserva, "não há reserva para este trabalho");
        // Repetição da mesma oferta: o estado atual manda.
        if (reserva.Estado != ImpressaoRemota.Estado.Reservado)
            return new DestinoDaOferta(false, "", new Resposta(reserva.Estado, reserva.Erro, reserva.JobId, reserva.Motivo));
        // The boundary counts as expired: at exactly ReservaExpiraEm the offer is already refused.
        if (agora >= reserva.ReservaExpiraEm)
        {
            _registro.Mudar(oferta.PrintId, i => i with {
                Estado = ImpressaoRemota.Estado.Falhou, Erro = ImpressaoRemota.Erro.ReservaExpirada,
                AtualizadoEm = agora, Motivo = "a reserva venceu antes de o arquivo chegar" });
            return Recusar(ImpressaoRemota.Erro.ReservaExpirada, "a reserva venceu");
        }
        // A oferta tem de trazer justo o arquivo da reserva.
        var hex = Convert.ToHexString(oferta.Sha256);
        // The registry's content signature has to end with the hex of the offered SHA-256; the
        // comparison ignores case because ToHexString produces uppercase.
        if (!reserva.Conteudo.EndsWith(hex, StringComparison.OrdinalIgnoreCase))
            return Recusar(ImpressaoRemota.Erro.Conflito, "este não é o arquivo reservado");
        var pasta = PastaDoTrabalho(oferta.PrintId);
        string destino;
        try
        {
            // The folder is named after the PrintId under the temporary root, and the name from
            // the wire only becomes a destination after the containment check below.
            Directory.CreateDirectory(pasta);
            destino = Path.Combine(pasta, NomeSeguroDeArquivo.DoFio(oferta.Nome));
            // Um nome que normaliza por fora da pasta não pode virar arquivo.
            if (!NomeSeguroDeArquivo.DentroDaPasta(pasta, Path.GetFullPath(destino)))
                return Recusar(ImpressaoRemota.Erro.FalhouAoEnviar, "nome de arquivo inválido");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return Recusar(ImpressaoRemota.Erro.FalhouAoEnviar, "não deu para preparar a área temporária");
        }
        // The state change and the folder and destination paths are written in the same
        // compare-and-set, so a repeated offer that loses the race gets the current state and no
        // second destination.
        if (!_registro.TentarTransicao(oferta.PrintId, ImpressaoRemota.Estado.Reservado,
                ImpressaoRemota.Estado.Recebendo, agora,
                i => i with { PastaTemporaria = pasta, EmUso = destino }))
            return new DestinoDaOferta(false, "", LerEstadoAtual(oferta.PrintId));
        return new DestinoDaOferta(true, destino, new Resposta(ImpressaoRemota.Estado.Recebendo, ImpressaoRemota.Erro.Nenhum));
    }

    private static DestinoDaOferta Recusar(byte erro, string motivo) =>
        new(false, "", Resposta.Falha(erro, motivo));

    /// <summary>
    /// A transferência terminou: confere o SHA real do arquivo no disco contra o esperado e
    /// submete ao spooler.
    /// </summary>
    internal Resposta AoTerminarTransferencia(Guid printId, byte[] shaEsperado)
    {
        var item = _registro.Por(printId);
        if (item is null)
            return Resposta.Falha(ImpressaoRemota.Erro.SemReserva);
        if (item.Estado != ImpressaoRemota.Estado.Recebendo)
            return new Resposta(item.Estado, item.Erro, item.JobId, item.Motivo);
        var arquivo = item.EmUso;
        byte[] real;
        // The hash is computed from the file on disk, so anything changed after the transfer also
        // shows up as ArquivoAlterado.
        try { using var fs = File.OpenRead(arquivo); real = SHA256.HashData(fs); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return Encerrar(printId, ImpressaoRemota.Erro.ArquivoNaoEncontrado);
        }
        // A hash of a different length never matches, so it also ends as ArquivoAlterado.
        if (!real.AsSpan().SequenceEqual(shaEsperado))
            return Encerrar(printId, ImpressaoRemota.Erro.ArquivoAlterado);
        // Transição compare-and-set: se o registro já deixou de dizer recebendo, nada é submetido.
        if (!_registro.TentarTransicao(printId, ImpressaoRemota.Estado.Recebendo, ImpressaoRemota.Estado.Processando,
                _agora()))
            return LerEstadoAtual(printId);
        return Submeter(printId);
    }

    /// <summary>
    /// Submete ao spooler uma reserva já conferida, revalidando a permissão antes.
    /// </summary>
    private Resposta Submeter(Guid printId)
    {
        var item = _registro.Por(printId);
        if (item is null)
            return Resposta.Falha(ImpressaoRemota.Erro.SemReserva);
        // A preferência pode ter mudado entre a reserva e aqui.
        byte erro = Validar(item.Par, item.Impressora, item.Copias, item.Formato);
        if (erro != ImpressaoRemota.Erro.Nenhum)
            return Encerrar(printId, erro, "a permissão mudou antes de imprimir");
        // The job moves to submetendo before the executor is called, so a restart in the middle of
        // the call finds it there and the startup pass turns it into incerto instead of sending it
        // again.
        if (!_registro.TentarTransicao(printId, ImpressaoRemota.Estado.Processando, ImpressaoRemota.Estado.Submetendo,
                _agora()))
            return LerEstadoAtual(printId);
        ResultadoDaSubmissao resultado;
        try
        {
            resultado = _executor.Submeter(
                new TrabalhoParaOSpooler(printId, item.Impressora, item.EmUso, item.Copias, item.Formato));
        }
        catch (Exception e) when (e is IOException or InvalidOperationException)
        {
            // <b>Incerto</b>: o que saiu do spooler é desconhecido.
            _registrar?.Invoke($"IMPRESSAO — o executor lançou: {e.GetType().Name}");
            return Incerto(printId, "Não deu para confirmar — verifique a impressora");
        }
        // An uncertain result is checked before Aceito, so a submission that may have reached the
        // queue is never recorded as a failure.
        if (resultado.Incerto)
            return Incerto(printId, resultado.Motivo);
        // A refusal that comes without an error code is reported as FalhouAoEnviar, so a failed
        // job never carries Erro.Nenhum.
        if (!resultado.Aceito)
            return Encerrar(printId, resultado.Erro == ImpressaoRemota.Erro.Nenhum
                ? ImpressaoRemota.Erro.FalhouAoEnviar : resultado.Erro, resultado.Motivo);
        // O JobId que o spooler entregou fica anotado no registro.
        _registro.TentarTransicao(printId, ImpressaoRemota.Estado.Submetendo, ImpressaoRemota.Estado.EntregueAFila,
            _agora(), i => i with { JobId = resultado.JobId, Erro = ImpressaoRemota.Erro.Nenhum });
        // For a local job PastaTemporaria is empty, so only EmUso is cleared and the user's own
        // file is not touched.
        LiberarRecursos(printId);
        return new Resposta(ImpressaoRemota.Estado.EntregueAFila, ImpressaoRemota.Erro.Nenhum, resultado.JobId);
    }

    /// <summary>Valida um pedido; devolve <c>0</c> quando pode submeter, senão o código de erro.</summary>
    private byte Validar(string par, string impressora, ushort copias, byte formato)
    {
        // A autorização de novo — revogada no meio do caminho, não se imprime.
        if (!_autorizadoAgora(par))
            return ImpressaoRemota.Erro.NaoAutorizado;
        var escolha = _preferencia();
        if (!escolha.Ligada)
            return ImpressaoRemota.Erro.ImpressaoDesligada;
        if (!escolha.Disponibiliza(impressora))
            return ImpressaoRemota.Erro.ImpressoraNaoDisponibilizada;
        if (!ImpressaoRemota.CopiasValidas(copias))
            return ImpressaoRemota.Erro.CopiasInvalidas;
        if (!ImpressaoRemota.Formato.Suportado(formato))
            return ImpressaoRemota.Erro.FormatoNaoSuportado;
        // A impressora tem de ser <b>vista</b> no spooler agora.
        try
        {
            // The printer has to be in the spooler's current list, compared ignoring case; a
            // listing error counts as an unknown printer.
            var achada = _executor.Impressoras().Any(
                p => string.Equals(p.Id, impressora, StringComparison.OrdinalIgnoreCase));
            if (!achada)
                return ImpressaoRemota.Erro.ImpressoraDesconhecida;
        }
        catch (Exception e) when (e is IOException or InvalidOperationException)
        {
            return ImpressaoRemota.Erro.ImpressoraDesconhecida;
        }
        return ImpressaoRemota.Erro.Nenhum; // pode submeter
    }

    // ---------------------------------------------------------------------
    // Cancelar e as varreduras
    // ---------------------------------------------------------------------

    /// <summary>
    /// O cancelamento pelo par: um trabalho que ainda não terminou vira <c>cancelado</c>, e o
    /// que já tivesse baixado na área temporária é apagado.
    /// </summary>
    internal Resposta Cancelar(string par, Guid printId)
    {
        var item = _registro.Por(printId);
        // A reserva é <b>do par</b>: um par não cancela o que outro mandou imprimir.
        if (item is null || !string.Equals(item.Par, par, StringComparison.Ordinal))
            return Resposta.Falha(ImpressaoRemota.Erro.SemReserva);
        // A job that has already finished keeps its result, and the cancel only repeats it.
        if (item.Terminal)
            return new Resposta(item.Estado, item.Erro, item.JobId, item.Motivo); // já chegou no fim — a resposta vale
        _registro.Mudar(printId, i => i with { Estado = ImpressaoRemota.Estado.Cancelado, Erro = ImpressaoRemota.Erro.Nenhum,
            AtualizadoEm = _agora() });
        LiberarRecursos(printId);
        return new Resposta(ImpressaoRemota.Estado.Cancelado, ImpressaoRemota.Erro.Nenhum);
    }

    /// <summary>O arquivo de um trabalho em impressão <b>não pode</b> ser apagado.</summary>
    internal (bool Pode, string Porque) PodeExcluir(string caminho)
    {
        // Files are protected by their full path; a path that cannot be normalized is not blocked.
        var protegidos = _registro.EmUsoPorImpressao();
        string completo;
        try { completo = Path.GetFullPath(caminho); }
        catch (Exception e) when (e is IOException or ArgumentException) { return (true, ""); }
        return protegidos.TryGetValue(completo, out var impressora)
            ? (false, $"Este arquivo está sendo impresso em {impressora}. Tente de novo quando terminar.")
            : (true, "");
    }

    /// <summary>
    /// A varredura de reservas expiradas: cada reserva vencida libera o que já tivesse
    /// baixado na área temporária.
    /// </summary>
    internal IReadOnlyList<Guid> ExpirarReservas()
    {
        var expiradas = _registro.ExpirarReservas(_agora());
        foreach (var id in expiradas)
            LiberarRecursos(id);
        return expiradas;
    }

    /// <summary>
    /// A convergência da subida: o registro decide o que vira <c>incerto</c>, as pastas que
    /// ele indica são apagadas, e também as pastas temporárias que o registro já não conhece.
    /// </summary>
    internal RegistroDeImpressoes.Retomada AoSubir()
    {
        var retomada = _registro.AoSubir(_agora());
        foreach (var pasta in retomada.PastasParaApagar)
            ApagarPasta(pasta);
        // As pastas temporárias de trabalhos <b>que o registro já não lembra</b> saem agora.
        try
        {
            if (Directory.Exists(_raizTemporaria))
            {
                // Registry folders are compared as full paths and ignoring case, the same way as
                // the directories listed below.
                var conhecidas = _registro.Todos()
                    .Where(i => i.PastaTemporaria.Length > 0)
                    .Select(i => Path.GetFullPath(i.PastaTemporaria))
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Only the first level under the root is enumerated, which is one folder per job.
                foreach (var pasta in Directory.EnumerateDirectories(_raizTemporaria))
                {
                    if (!conhecidas.Contains(Path.GetFullPath(pasta)))
                        ApagarPasta(pasta);
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
        // Only the count is logged, so many jobs left hanging at startup produce a single line.
        if (retomada.ViraramIncertos.Count > 0)
        {
            // Uma linha agregada, nunca uma por trabalho.
            _registrar?.Invoke(
                $"IMPRESSAO — {retomada.ViraramIncertos.Count} trabalho(s) em `submetendo` viraram " +
                "`incerto`; nenhum foi reenviado.");
        }
        return retomada;
    }

    // ---------------------------------------------------------------------
    // Auxiliares
    // ---------------------------------------------------------------------

    private string PastaDoTrabalho(Guid printId) => Path.Combine(_raizTemporaria, printId.ToString("N"));

    /// <summary>Entrega ao spooler sem confirmação: <b>nunca</b> vira falha, vira incerto.</summary>
    private Resposta Incerto(Guid printId, string motivo)
    {
        // The transition only applies from submetendo, but the response says incerto either way.
        _registro.TentarTransicao(printId, ImpressaoRemota.Estado.Submetendo, ImpressaoRemota.Estado.Incerto,
            _agora(), i => i with { Motivo = motivo });
        LiberarRecursos(printId);
        return new Resposta(ImpressaoRemota.Estado.Incerto, ImpressaoRemota.Erro.Nenhum, 0, motivo);
    }

    private Resposta Encerrar(Guid printId, byte erro, string motivo = "")
    {
        // Mudar is unconditional: the job becomes falhou whatever state it is in.
        _registro.Mudar(printId, i => i with
        {
            Estado = ImpressaoRemota.Estado.Falhou, Erro = erro, AtualizadoEm = _agora(), Motivo = motivo,
        });
        LiberarRecursos(printId);
        return Resposta.Falha(erro, motivo);
    }

    /// <summary>
    /// Clearing EmUso also removes the file from the protection that PodeExcluir checks.
    /// </summary>
    private void LiberarRecursos(Guid printId)
    {
        var item = _registro.Por(printId);
        if (item is null)
            return;
        if (item.PastaTemporaria.Length > 0)
            ApagarPasta(item.PastaTemporaria);
        _registro.Mudar(printId, i => i with { PastaTemporaria = "", EmUso = "" });
    }

    private void ApagarPasta(string pasta)
    {
        try
        {
            // Só se apaga o que fica <b>dentro</b> da raiz de temporários — um caminho do
            // registro nunca é confiado cegamente.
            var completa = Path.GetFullPath(pasta);
            var raiz = Path.GetFullPath(_raizTemporaria);
            // The separator after the root keeps a sibling such as "imp2" from matching a root
            // "imp", and it also keeps the root folder itself from being deleted.
            if (!completa.StartsWith(raiz + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return;
            if (Directory.Exists(completa))
                Directory.Delete(completa, recursive: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
        }
    }

    private Resposta LerEstadoAtual(Guid printId)
    {
        var atual = _registro.Por(printId);
        return atual is not null
            ? new Resposta(atual.Estado, atual.Erro, atual.JobId, atual.Motivo)
            : Resposta.Falha(ImpressaoRemota.Erro.SemReserva);
    }

    /// <summary>A resposta de um pedido de impressão: estado, erro, o número da tarefa no
    /// spooler e o motivo.</summary>
    /// <param name="JobId">O número da tarefa de impressão que o Windows anotou — só num
    /// trabalho aceito, e também na repetição de um pedido já aceito.</param>
    internal sealed record Resposta(byte Estado, byte Erro, uint JobId = 0, string Motivo = "")
    {
        /// <summary>
        /// A failure never carries a JobId.
        /// </summary>
        internal static Resposta Falha(byte erro, string motivo = "") =>
            new(ImpressaoRemota.Estado.Falhou, erro, 0, motivo);
    }

    /// <summary>
    /// A decisão sobre a oferta de um arquivo: se é aceita, para onde o arquivo vai e a
    /// resposta ao remetente.
    /// </summary>
    internal sealed record DestinoDaOferta(bool Aceita, string Caminho, Resposta? Resposta);

    /// <summary>O caminho de um arquivo do fio — ou <c>null</c> quando a chave não existe.</summary>
    internal delegate string? ResolverChave(string chave);
}
