using System.Text.Json;
using Valvotra.Core.Visual;

namespace Valvotra.Core.Atualizacao;

/// <summary>
/// A atualização do residente de ponta a ponta: consulta o manifesto de versões do canal, confere o envelope
/// assinado, o contrato e a validade, aplica o portão das exigências, baixa e confere o instalador (sha256 e a
/// política de assinatura de código) e o entrega pronto para a janela executar. Guarda o estado no
/// <see cref="ArmazemDaAtualizacao"/>; quando consultar é da <see cref="AgendaDaConsulta"/> e de quem chama.
/// </summary>
internal sealed class OrquestradorDaAtualizacao
{
    /// <summary>"Mais tarde" numa versão opcional cala o aviso por este prazo.</summary>
    internal static readonly TimeSpan PrazoDoAdiamento = TimeSpan.FromDays(1);

    private readonly ClienteDeVersoes _cliente;
    private readonly ArmazemDaAtualizacao _armazem;
    private readonly string _canal;
    private readonly int _instalado;
    private readonly Version _sistema;
    private readonly IConferenciaDeAuthenticode _autenticode;
    private readonly ChaveiroDeModelos? _chaveiro;
    private readonly Func<int> _transferencias;
    private readonly Action<string> _diario;
    private readonly Uri _url;

    /// <summary>
    /// _trava guards the mutable fields below and is never held across an await.
    /// </summary>
    private readonly Lock _trava = new();
    // Consulta e download nunca correm dois ao mesmo tempo (o laço e um pedido do pipe podem chegar juntos).
    private readonly SemaphoreSlim _umaPorVez = new(1, 1);

    private ManifestoDeVersoes? _manifesto;
    private RegistroDaAtualizacao _registro;
    private string _fase = "parado";
    /// <summary>
    /// _total starts at the manifest size, then follows what the client reports during the
    /// download.
    /// </summary>
    private long _baixado, _total;
    private string? _erro;
    /// <summary>
    /// Set by a failed consulta and cleared by an accepted one. While set, opening the window
    /// consults again even after a success today.
    /// </summary>
    private bool _consultaFalhou;
    // O build cujo instalador em disco foi conferido nesta execução.
    private int? _instaladorConferido;

    /// <param name="chaveiro">As chaves que assinam o envelope do manifesto; <c>null</c>, as do app
    /// (<see cref="ChaveiroDeModelos.DoApp"/>, pelo <see cref="VerificadorDeManifesto"/>).</param>
    /// <param name="transferenciasEmAndamento">Quantas transferências estão em andamento: com alguma, a instalação não começa.</param>
    /// <param name="servidorDeLaboratorio">O manifesto num servidor de laboratório, no lugar do do canal.</param>
    internal OrquestradorDaAtualizacao(
        ClienteDeVersoes cliente,
        ArmazemDaAtualizacao armazem,
        string canal,
        int buildInstalado,
        Version sistema,
        IConferenciaDeAuthenticode autenticode,
        ChaveiroDeModelos? chaveiro,
        Func<int> transferenciasEmAndamento,
        Action<string>? diario = null,
        Uri? servidorDeLaboratorio = null)
    {
        _cliente = cliente;
        _armazem = armazem;
        _canal = canal;
        _instalado = buildInstalado;
        _sistema = sistema;
        _autenticode = autenticode;
        _chaveiro = chaveiro;
        _transferencias = transferenciasEmAndamento;
        _diario = diario ?? (_ => { });
        _url = servidorDeLaboratorio ?? CanalDeAtualizacao.Url(canal);
        _registro = armazem.Ler();

        // O manifesto aceito antes volta conferido como da primeira vez; o prazo dele é julgado na situação.
        if (armazem.EnvelopeAceito() is { } envelope)
        {
            // If the stored envelope is refused, _manifesto stays null, and the next consulta
            // sends no ETag.
            try
            {
                _manifesto = Abrir(envelope);
            }
            catch (Exception e) when (e is ErroDaAssinaturaException or ErroDoManifestoDeVersoesException)
            {
                _diario("ATUALIZACAO manifesto guardado recusado: " + e.Message);
            }
        }
    }

    /// <summary>O estado para o pipe e para o diário.</summary>
    internal RetratoDaAtualizacao Retrato()
    {
        lock (_trava)
        {
            var agora = DateTimeOffset.UtcNow;
            var s = Situacao(_manifesto, agora);
            // Pronto needs a newer build, its installer verified during this run, and the file
            // still on disk. A file left from an earlier run is not pronto until it is checked
            // again.
            var pronto = s.BuildDisponivel is { } build && _instaladorConferido == build
                                                        && File.Exists(_armazem.CaminhoDoInstalador(build));
            // An AdiadoAte already in the past counts as no adiamento.
            var adiado = _registro.AdiadoAte is { } ate && ate > agora ? ate : (DateTimeOffset?)null;
            // A obrigatória sempre avisa; a opcional, com o instalador pronto e fora do adiamento.
            var mostrar = s.BuildDisponivel is not null
                          && (s.Tipo == TipoDaSituacao.Obrigatoria || (pronto && s.PodeInstalar && adiado is null));
            return new RetratoDaAtualizacao(_canal, s, mostrar, adiado, _fase, _baixado, _total, _erro,
                _registro.UltimaConsulta, pronto, _manifesto?.Geracao);
        }
    }

    /// <summary>Aplica o portão das exigências pelo manifesto aceito (sem manifesto, o portão fica como está).</summary>
    internal void AplicarPortao()
    {
        ManifestoDeVersoes? manifesto;
        lock (_trava) manifesto = _manifesto;
        PortaoDaAtualizacao.Aplicar(manifesto, _instalado);
    }

    /// <summary>
    /// Na partida: apaga os instaladores de builds já instalados e, quando o build instalado é o publicado,
    /// confere a janela e o Agent da <paramref name="pastaDaInstalacao"/> com o par do pacote (só no diário).
    /// </summary>
    internal void ConferirInstalacao(string pastaDaInstalacao)
    {
        // This deletes installers for every build up to the installed one, not only that build.
        var apagados = _armazem.ApagarInstaladoresAte(_instalado);
        if (apagados > 0) _diario($"ATUALIZACAO {apagados} instalador(es) de builds já instalados apagado(s)");
        ManifestoDeVersoes? manifesto;
        lock (_trava) manifesto = _manifesto;
        // Hashes are compared only when the accepted manifest describes exactly the installed
        // build. Results only reach the diário and block nothing.
        if (manifesto?.Plataformas.Windows is not { } w || w.Build != _instalado) return;
        foreach (var (nome, esperado) in new[] { ("Valvotra.exe", w.Par.Janela), ("LorsaNex.exe", w.Par.Agent) })
        {
            var arquivo = Path.Combine(pastaDaInstalacao, nome);
            if (!File.Exists(arquivo)) continue;
            try
            {
                // The comparison is ordinal and case-sensitive, so ShaStreaming and the manifest
                // must write hashes the same way.
                _diario(GerenciadorDeModelosVisuais.ShaStreaming(arquivo) == esperado
                    ? $"ATUALIZACAO {nome} confere com o pacote do build {w.Build}"
                    : $"ATUALIZACAO ATENÇÃO: {nome} não confere com o pacote publicado do build {w.Build}");
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                _diario($"ATUALIZACAO {nome} não pôde ser conferido ({e.GetType().Name})");
            }
        }
    }

    /// <summary>
    /// A consulta que a abertura da janela pediu. <c>null</c> quando a agenda já não a permite (outra consulta
    /// bem-sucedida hoje aconteceu entre o pedido e agora): quem chamou volta à agenda anterior.
    /// </summary>
    internal Task<RetratoDaAtualizacao?> VerificarAoAbrirAsync(CancellationToken ct) =>
        VerificarAsync(ct, baixar: true, daAbertura: true);

    /// <summary>
    /// Consulta o manifesto agora. Com <paramref name="permitirHoje"/>, a consulta já baixa hoje o instalador de uma
    /// versão que pode ser instalada; sem ele, o download fica para um pedido à parte
    /// (<see cref="ContinuarDownloadAsync"/>). Só uma consulta que aceitou o manifesto muda
    /// <see cref="RetratoDaAtualizacao.UltimaConsulta"/>; a que falhou fica na fase <c>erro</c>.
    /// </summary>
    internal async Task<RetratoDaAtualizacao> VerificarAsync(CancellationToken ct, bool permitirHoje = false) =>
        (await VerificarAsync(ct, permitirHoje, daAbertura: false))!;

    /// <summary>Baixa (ou retoma, ou só confere o que já está em disco) o instalador da versão disponível.</summary>
    internal async Task<RetratoDaAtualizacao> ContinuarDownloadAsync(CancellationToken ct)
    {
        // If cancelled while waiting, this throws before the try, so there is nothing to release.
        await _umaPorVez.WaitAsync(ct);
        try
        {
            await BaixarAsync(ct);
        }
        finally
        {
            _umaPorVez.Release();
        }
        return Retrato();
    }

    /// <summary>"Mais tarde": cala o aviso de uma versão opcional por <see cref="PrazoDoAdiamento"/>.</summary>
    internal RetratoDaAtualizacao Adiar()
    {
        RegistroDaAtualizacao? novo = null;
        lock (_trava)
        {
            // Only an optional version with a build available can be postponed. For a mandatory
            // one, AdiadoAte is left as is.
            var s = Situacao(_manifesto, DateTimeOffset.UtcNow);
            if (s.BuildDisponivel is not null && s.PodeAdiar)
                novo = _registro = _registro with { AdiadoAte = DateTimeOffset.UtcNow + PrazoDoAdiamento };
        }
        // The record is written outside the lock. A write failure only reaches the diário, and the
        // in-memory adiamento still holds.
        if (novo is not null) Gravar(novo);
        return Retrato();
    }

    /// <summary>
    /// O instalador pronto para a janela executar: só uma versão que pode ser instalada, sem transferência em
    /// andamento, com o arquivo em disco conferido de novo pelo sha256 agora. O registro da instalação vai para
    /// <paramref name="pasta"/>.
    /// </summary>
    internal PreparacaoDaInstalacao PrepararInstalacao(string pasta)
    {
        var r = Retrato();
        var s = r.Situacao;
        if (s.BuildDisponivel is not { } build) return Recusa("Não há versão nova para instalar.");
        if (!s.PodeInstalar) return Recusa(s.PorQueNaoPodeInstalar ?? "Esta versão não pode ser instalada neste computador.");
        // Transfers are counted at the moment of preparing, and any in progress refuses the
        // install.
        var emAndamento = _transferencias();
        if (emAndamento > 0)
            return Recusa(emAndamento == 1
                ? "Há uma transferência em andamento; instale quando ela terminar."
                : $"Há {emAndamento} transferências em andamento; instale quando elas terminarem.");

        InstaladorWindows instalador;
        lock (_trava) instalador = _manifesto!.Plataformas.Windows!.Instalador;
        var caminho = _armazem.CaminhoDoInstalador(build);
        // The sha256 is checked again right before handing over, because the file on disk may have
        // changed since the download.
        if (!r.InstaladorPronto || !ClienteDeVersoes.ConfereCom(caminho, instalador))
        {
            lock (_trava)
                if (_instaladorConferido == build) _instaladorConferido = null;
            return Recusa("O instalador ainda não foi baixado (ou não confere); o Valvotra vai baixá-lo de novo.");
        }

        _diario($"ATUALIZACAO instalador do build {build} entregue para instalar");
        // The log path is quoted inside /LOG so that a folder with spaces stays a single argument.
        var registro = Path.Combine(pasta, $"instalacao-{build}.log");
        return new PreparacaoDaInstalacao(true, caminho, $"/SILENT /SUPPRESSMSGBOXES /NORESTART /LOG=\"{registro}\"", "");
    }

    private static PreparacaoDaInstalacao Recusa(string motivo) => new(false, "", "", motivo);

    /// <summary>
    /// Returns null only when daAbertura is true and the agenda declines. The public overload's !
    /// relies on this.
    /// </summary>
    private async Task<RetratoDaAtualizacao?> VerificarAsync(CancellationToken ct, bool baixar, bool daAbertura)
    {
        await _umaPorVez.WaitAsync(ct);
        try
        {
            lock (_trava)
            {
                // Checked after acquiring _umaPorVez, so a consulta that succeeded while this one
                // waited makes it return null.
                if (daAbertura && !AgendaDaConsulta.DeveConsultarAoAbrir(DateTimeOffset.UtcNow, _registro.UltimaConsulta, _consultaFalhou))
                    return null;
                _fase = "consultando";
                _erro = null;
            }

            try
            {
                await ConsultarAsync(ct);
            }
            catch (Exception e) when (Falha(e, ct))
            {
                lock (_trava)
                {
                    _consultaFalhou = true;
                    _fase = "erro";
                    _erro = "Não foi possível verificar atualizações: " + e.Message;
                }
                _diario("ATUALIZACAO consulta recusada: " + e.Message);
                return Retrato();
            }

            if (baixar) await BaixarAsync(ct);
            return Retrato();
        }
        finally
        {
            _umaPorVez.Release();
        }
    }

    /// <summary>Busca o envelope (ou ouve que não mudou), confere tudo e só então troca o manifesto aceito.</summary>
    private async Task ConsultarAsync(CancellationToken ct)
    {
        byte[]? guardado;
        RegistroDaAtualizacao registro;
        ManifestoDeVersoes? aceito;
        lock (_trava)
        {
            registro = _registro;
            aceito = _manifesto;
        }
        // The stored envelope is read only when a manifest is accepted. Without one, no ETag is
        // sent, and a "not changed" answer becomes an error.
        guardado = aceito is null ? null : _armazem.EnvelopeAceito();

        var resposta = await _cliente.ConsultarAsync(_url, guardado is null ? null : registro.ETag, ct);
        // A "not changed" answer reuses the stored envelope, which is then checked like a new one.
        var envelope = resposta.Mudou
            ? resposta.Envelope
            : guardado ?? throw new ErroDaAtualizacaoException("o servidor respondeu que o manifesto não mudou, mas não há manifesto guardado");

        var manifesto = Abrir(envelope);
        var agora = DateTimeOffset.UtcNow;
        // O prazo e a geração barram um manifesto velho reenviado (o que esconderia uma versão obrigatória).
        if (manifesto.ValidoAte <= agora)
            throw new ErroDaAtualizacaoException($"o manifesto de versões venceu em {manifesto.ValidoAte:dd/MM/yyyy HH:mm} (UTC)");
        // An equal geração passes, so the same manifest sent again is accepted.
        if (aceito is not null && manifesto.Geracao < aceito.Geracao)
            throw new ErroDaAtualizacaoException(
                $"o manifesto de versões recebido (geração {manifesto.Geracao}) é anterior ao já aceito (geração {aceito.Geracao})");

        // AssinaturaExigida can only turn on. Once a manifest required a signature, later
        // manifests cannot clear it.
        var novo = registro with
        {
            ETag = resposta.ETag,
            UltimaConsulta = agora,
            AssinaturaExigida = registro.AssinaturaExigida || manifesto.Plataformas.Windows?.Instalador.Authenticode is not null,
        };
        // An IO error here escapes as a failed consulta and leaves the old manifest in memory.
        if (resposta.Mudou) _armazem.GuardarEnvelope(envelope);
        _armazem.Gravar(novo);
        lock (_trava)
        {
            _manifesto = manifesto;
            // The current AdiadoAte is kept because Adiar does not wait on _umaPorVez and may have
            // run during the request.
            _registro = novo with { AdiadoAte = _registro.AdiadoAte };
            _consultaFalhou = false;
            _fase = "parado";
        }
        PortaoDaAtualizacao.Aplicar(manifesto, _instalado);
    }

    /// <summary>Baixa e confere o instalador da versão disponível, se houver uma que pode ser instalada.</summary>
    private async Task BaixarAsync(CancellationToken ct)
    {
        VersaoWindows? w;
        bool exigida;
        lock (_trava)
        {
            var s = Situacao(_manifesto, DateTimeOffset.UtcNow);
            // With no installable newer build, this returns without touching _fase.
            w = s.BuildDisponivel is not null && s.PodeInstalar ? _manifesto!.Plataformas.Windows : null;
            if (w is null) return;
            exigida = _registro.AssinaturaExigida;
            _fase = "baixando";
            _erro = null;
            _baixado = 0;
            _total = w.Instalador.Tamanho;
        }

        try
        {
            var caminho = await _cliente.BaixarInstaladorAsync(w.Instalador, _armazem.CaminhoDoInstalador(w.Build),
                (feito, total) =>
                {
                    lock (_trava)
                    {
                        _baixado = feito;
                        _total = total;
                    }
                }, ct);
            // The signing policy is judged after the download. A refused file is deleted before
            // the error is thrown.
            var recusa = PoliticaDeAutenticidade.Avaliar(_canal, w.Instalador.Authenticode, _autenticode.Conferir(caminho), exigida);
            if (recusa is not null)
            {
                File.Delete(caminho);
                throw new ErroDaAtualizacaoException(recusa);
            }

            lock (_trava)
            {
                _instaladorConferido = w.Build;
                _fase = "parado";
                _baixado = w.Instalador.Tamanho;
            }
            _diario($"ATUALIZACAO instalador do build {w.Build} baixado e conferido (sha256"
                    + (w.Instalador.Authenticode is null ? ")" : " e assinatura de código)"));
        }
        catch (Exception e) when (Falha(e, ct))
        {
            lock (_trava)
            {
                // Any failure clears the verified build, so Retrato stops reporting the installer
                // as pronto.
                _instaladorConferido = null;
                _fase = "erro";
                _erro = "A atualização não foi baixada: " + e.Message;
            }
            _diario("ATUALIZACAO download recusado: " + e.Message);
        }
    }

    /// <summary>O que o manifesto aceito diz para este computador agora.</summary>
    private SituacaoDaAtualizacao Situacao(ManifestoDeVersoes? manifesto, DateTimeOffset agora)
    {
        var vencido = manifesto is not null && manifesto.ValidoAte <= agora;
        // A build not newer than the installed one yields Nada, which still reports whether the
        // manifest expired.
        if (manifesto?.Plataformas.Windows is not { } w || w.Build <= _instalado)
            return SituacaoDaAtualizacao.Nada(_instalado) with { ManifestoVencido = vencido };

        var exigencia = PortaoDaAtualizacao.Exigencia(manifesto, _instalado);
        // Reasons are tried in order and only the first is reported: expired manifest, then
        // minimum build, then minimum Windows.
        string? porQueNao = null;
        if (vencido)
            porQueNao = "O manifesto de versões venceu; o Valvotra consulta o servidor de novo antes de instalar.";
        else if (_instalado < w.Requisitos.BuildMinimoParaAtualizar)
            porQueNao = $"A versão instalada (build {_instalado}) não atualiza direto para esta; instale a nova pelo instalador completo.";
        else if (Version.TryParse(w.Requisitos.SistemaMinimo, out var minimo) && _sistema < minimo)
            porQueNao = $"Esta versão pede o Windows {minimo} ou mais novo.";

        // Any exigência makes the version Obrigatoria, blocks remote use and disallows adiamento.
        // Only "aplicativo" also blocks the app.
        return new SituacaoDaAtualizacao(
            exigencia is null ? TipoDaSituacao.DisponivelOpcional : TipoDaSituacao.Obrigatoria,
            _instalado, w.Build, w.Versao, Array.Empty<string>(),
            RemotoBloqueado: exigencia is not null,
            AplicativoBloqueado: exigencia?.Recurso == "aplicativo",
            exigencia?.Motivo, exigencia?.Mensagem, ObrigatoriaDesde: null,
            PodeAdiar: exigencia is null,
            PodeInstalar: porQueNao is null,
            porQueNao, vencido, exigencia?.Recurso);
    }

    private ManifestoDeVersoes Abrir(byte[] envelope) =>
        LeitorDoManifestoDeVersoes.Ler(VerificadorDeManifesto.BytesVerificados(envelope, _chaveiro), _canal);

    private void Gravar(RegistroDaAtualizacao registro)
    {
        try
        {
            _armazem.Gravar(registro);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _diario("ATUALIZACAO registro não gravado: " + e.GetType().Name);
        }
    }

    // Falhas da rede, do servidor ou das conferências viram fase "erro"; o cancelamento de quem chamou sobe.
    private static bool Falha(Exception e, CancellationToken ct) =>
        e is ErroDaAtualizacaoException or ErroDoManifestoDeVersoesException or ErroDaAssinaturaException
            or HttpRequestException or IOException or UnauthorizedAccessException or JsonException
        || (e is OperationCanceledException && !ct.IsCancellationRequested);
}
