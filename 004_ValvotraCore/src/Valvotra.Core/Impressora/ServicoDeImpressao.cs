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
            return ImpressaoRemota.Impressoras(2, []);
        }
        var escolha = _preferencia();
        if (!escolha.Ligada)
        {
            _registrar?.Invoke($"IMPRESSAO — consulta {marca}: recusa impressao-desligada");
            return ImpressaoRemota.Impressoras(1, []);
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
            _registrar?.Invoke($"IMPRESSAO — consulta {marca}: enumeração falhou ({e.GetType().Name})");
            sobressalentes = new List<ImpressoraOferecida>();
        }
        _registrar?.Invoke(string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"IMPRESSAO — enumeração {cronometro.ElapsedMilliseconds} ms, {enumeradas} impressoras (oferecidas {sobressalentes.Count}) consulta {marca}"));
        if (sobressalentes.Count > 64)
            sobressalentes = sobressalentes.Take(64).ToList();
        return ImpressaoRemota.Impressoras(0, sobressalentes);
    }

    /// <summary>
    /// Recebe um <b>pedido de impressão</b> e reserva o trabalho. A repetição de um pedido já
    /// visto responde pelo registro; um pedido de cliente local é impresso na hora.
    /// </summary>
    internal Resposta Imprimir(string par, ControleDeImpressao c)
    {
        var agora = _agora();
        var validado = Validar(par, c.Impressora, c.Copias, c.Formato);
        if (validado != 0)
            return Resposta.Falha(validado);

        var assinatura = AssinaturaDoPedido.De(c);
        var novo = new RegistroDeImpressoes.Item(
            c.PrintId.ToString("N"), par, c.Origem, assinatura.Conteudo,
            c.Impressora, c.Copias, c.Formato, 0, 0, 0u,
            agora, agora, agora + (long)PrazoDaReserva.TotalMilliseconds, "", "", "");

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
            _registro.Remover(c.PrintId);
            return Resposta.Falha(15,
                "há trabalhos demais em curso para este aparelho");
        }

        // Pedido de um <b>cliente local</b>: entra direto na fila do Windows.
        if (c.Origem != 0)
            return new Resposta(0, 0);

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
        if (caminho is null || !File.Exists(caminho))
            return Encerrar(c.PrintId, 5);
        if (c.TamanhoEsperado != 0)
        {
            long tamanho;
            try
            {
                tamanho = new FileInfo(caminho).Length;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return Encerrar(c.PrintId, 5);
            }
            if (tamanho != (long)c.TamanhoEsperado)
                return Encerrar(c.PrintId, 7);
        }
        _registro.Mudar(c.PrintId, i => i with { EmUso = caminho });
        if (!_registro.TentarTransicao(c.PrintId, 0, 2, _agora()))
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
        if (reserva is null || !string.Equals(reserva.Par, par, StringComparison.Ordinal))
            return Recusar(16, "não há reserva para este trabalho");
        // Repetição da mesma oferta: o estado atual manda.
        if (reserva.Estado != 0)
            return new DestinoDaOferta(false, "", new Resposta(reserva.Estado, reserva.Erro, reserva.JobId, reserva.Motivo));
        if (agora >= reserva.ReservaExpiraEm)
        {
            _registro.Mudar(oferta.PrintId, i => i with {
                Estado = 5, Erro = 17,
                AtualizadoEm = agora, Motivo = "a reserva venceu antes de o arquivo chegar" });
            return Recusar(17, "a reserva venceu");
        }
        // A oferta tem de trazer justo o arquivo da reserva.
        var hex = Convert.ToHexString(oferta.Sha256);
        if (!reserva.Conteudo.EndsWith(hex, StringComparison.OrdinalIgnoreCase))
            return Recusar(12, "este não é o arquivo reservado");
        var pasta = PastaDoTrabalho(oferta.PrintId);
        string destino;
        try
        {
            Directory.CreateDirectory(pasta);
            destino = Path.Combine(pasta, NomeSeguroDeArquivo.DoFio(oferta.Nome));
            // Um nome que normaliza por fora da pasta não pode virar arquivo.
            if (!NomeSeguroDeArquivo.DentroDaPasta(pasta, Path.GetFullPath(destino)))
                return Recusar(10, "nome de arquivo inválido");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return Recusar(10, "não deu para preparar a área temporária");
        }
        if (!_registro.TentarTransicao(oferta.PrintId, 0,
                1, agora,
                i => i with { PastaTemporaria = pasta, EmUso = destino }))
            return new DestinoDaOferta(false, "", LerEstadoAtual(oferta.PrintId));
        return new DestinoDaOferta(true, destino, new Resposta(1, 0));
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
            return Resposta.Falha(16);
        if (item.Estado != 1)
            return new Resposta(item.Estado, item.Erro, item.JobId, item.Motivo);
        var arquivo = item.EmUso;
        byte[] real;
        try { using var fs = File.OpenRead(arquivo); real = SHA256.HashData(fs); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return Encerrar(printId, 5);
        }
        if (!real.AsSpan().SequenceEqual(shaEsperado))
            return Encerrar(printId, 7);
        // Transição compare-and-set: se o registro já deixou de dizer recebendo, nada é submetido.
        if (!_registro.TentarTransicao(printId, 1, 2,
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
            return Resposta.Falha(16);
        // A preferência pode ter mudado entre a reserva e aqui.
        byte estado = Validar(item.Par, item.Impressora, item.Copias, item.Formato);
        if (estado != 0)
            return Encerrar(printId, estado, "a permissão mudou antes de imprimir");
        if (!_registro.TentarTransicao(printId, 2, 3,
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
        if (resultado.Incerto)
            return Incerto(printId, resultado.Motivo);
        if (!resultado.Aceito)
            return Encerrar(printId, resultado.Erro == 0
                ? (byte)10 : resultado.Erro, resultado.Motivo);
        // O JobId que o spooler entregou fica anotado no registro.
        _registro.TentarTransicao(printId, 3, 4,
            _agora(), i => i with { JobId = resultado.JobId, Erro = 0 });
        LiberarRecursos(printId);
        return new Resposta(4, 0, resultado.JobId);
    }

    /// <summary>Valida um pedido; devolve <c>0</c> quando pode submeter, senão o código de erro.</summary>
    private byte Validar(string par, string impressora, ushort copias, byte formato)
    {
        // A autorização de novo — revogada no meio do caminho, não se imprime.
        if (!_autorizadoAgora(par))
            return 2;
        var escolha = _preferencia();
        if (!escolha.Ligada)
            return 1;
        if (!escolha.Disponibiliza(impressora))
            return 4;
        if (!ImpressaoRemota.CopiasValidas(copias))
            return 13;
        if (!ImpressaoRemota.Formato.Suportado(formato))
            return 8;
        // A impressora tem de ser <b>vista</b> no spooler agora.
        try
        {
            var achada = _executor.Impressoras().Any(
                p => string.Equals(p.Id, impressora, StringComparison.OrdinalIgnoreCase));
            if (!achada)
                return 3;
        }
        catch (Exception e) when (e is IOException or InvalidOperationException)
        {
            return 3;
        }
        return 0; // pode submeter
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
            return Resposta.Falha(16);
        if (item.Terminal)
            return new Resposta(item.Estado, item.Erro, item.JobId, item.Motivo); // já chegou no fim — a resposta vale
        _registro.Mudar(printId, i => i with { Estado = 6, Erro = 0,
            AtualizadoEm = _agora() });
        LiberarRecursos(printId);
        return new Resposta(6, 0);
    }

    /// <summary>O arquivo de um trabalho em impressão <b>não pode</b> ser apagado.</summary>
    internal (bool Pode, string Porque) PodeExcluir(string caminho)
    {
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
                var conhecidas = _registro.Todos()
                    .Where(i => i.PastaTemporaria.Length > 0)
                    .Select(i => Path.GetFullPath(i.PastaTemporaria))
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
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
        _registro.TentarTransicao(printId, 3, 7,
            _agora(), i => i with { Motivo = motivo });
        LiberarRecursos(printId);
        return new Resposta(7, 0, 0, motivo);
    }

    private Resposta Encerrar(Guid printId, byte erro, string motivo = "")
    {
        _registro.Mudar(printId, i => i with
        {
            Estado = 5, Erro = erro, AtualizadoEm = _agora(), Motivo = motivo,
        });
        LiberarRecursos(printId);
        return Resposta.Falha(erro, motivo);
    }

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
            : Resposta.Falha(16);
    }

    /// <summary>A resposta de um pedido de impressão: estado, erro, o número da tarefa no
    /// spooler e o motivo.</summary>
    /// <param name="JobId">O número da tarefa de impressão que o Windows anotou — só num
    /// trabalho aceito, e também na repetição de um pedido já aceito.</param>
    internal sealed record Resposta(byte Estado, byte Erro, uint JobId = 0, string Motivo = "")
    {
        internal static Resposta Falha(byte erro, string motivo = "") =>
            new(5, erro, 0, motivo);
    }

    /// <summary>
    /// A decisão sobre a oferta de um arquivo: se é aceita, para onde o arquivo vai e a
    /// resposta ao remetente.
    /// </summary>
    internal sealed record DestinoDaOferta(bool Aceita, string Caminho, Resposta? Resposta);

    /// <summary>O caminho de um arquivo do fio — ou <c>null</c> quando a chave não existe.</summary>
    internal delegate string? ResolverChave(string chave);
}
