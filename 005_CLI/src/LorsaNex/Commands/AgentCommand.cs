using System.Collections.Generic;
using LorsaNex.Ipc;
using Valvotra.Core.Visual;

namespace LorsaNex.Commands;

/// <summary>
/// O Agent, que cada aparelho roda: mantém o índice local atualizado e a
/// conta conectada. É o único processo que escreve no banco. A janela
/// (app.exe) e os outros comandos (CLI) falam com ele por IPC e, às vezes,
/// leem o banco direto.
/// </summary>
internal static class AgentCommand
{
    internal static int Run()
    {
        // A null endpoint marks a real run. Only then are the installer sign, the installer watch,
        // self-update and remote use turned on.
        return Run(databasePath: null, endpoint: null);
    }

    /// <summary>Mostra se há sessão da conta gravada neste computador.</summary>
    private static void RelatarConta(string? databasePath)
    {
        try
        {
            // Only IO and access errors are reported here. Any other exception leaves Run.
            var sessao = new LorsaNex.Conta.ArmazenamentoDPAPI(null).Ler();
            System.Console.WriteLine(sessao is null
                ? "  Conta   nenhuma sessão neste computador — indexando localmente"
                : $"  Conta   sessão restaurada — usuário {sessao.UserId}");
        }
        catch (System.Exception erro) when (
            erro is System.IO.IOException or System.UnauthorizedAccessException)
        {
            System.Console.WriteLine($"  Conta   não foi possível ler a sessão: {erro.Message}");
        }
    }

    /// <summary>
    /// As pastas que o índice já viu, lidas em só-leitura, para o Visual
    /// saber quais pode percorrer.
    /// </summary>
    private static IReadOnlyList<PastaVisual> PastasDoIndice(string? databasePath) {
        try
        {
            // The index is opened read-only because this process is the only writer.
            using var store = LorsaNex.Index.SearchIndexStore.OpenForReading(databasePath);
            var pastas = new List<PastaVisual>();
            foreach (var pasta in store.Folders())
            {
                pastas.Add(new PastaVisual(pasta.Id, pasta.AbsolutePath));
            }

            return pastas;
        } catch (System.Exception erro) when (erro is System.IO.IOException or System.UnauthorizedAccessException or LorsaNex.Index.IndexUnavailableException or Microsoft.Data.Sqlite.SqliteException)
        {
            // Sem índice, nenhuma pasta.
            return System.Array.Empty<PastaVisual>();
        }
    }

    internal static int Run(string? databasePath, AgentEndpoint? endpoint)
    {
        var endpointEfetivo = endpoint ?? AgentEndpoint.ForCurrentUser();
        // The check applies only when no endpoint was passed in. The channel has not been opened
        // yet.
        if (endpoint is null
            && LorsaNex.Instalacao.SinalDoInstalador.Ativo(
                System.AppContext.BaseDirectory,
                System.DateTime.UtcNow,
                out var fraseDoSinal))
        {
            // O instalador está trocando o Agent: este não sobe no meio da troca.
            System.Console.Error.WriteLine(
                LorsaNex.Instalacao.SinalDoInstalador.Frase(fraseDoSinal));
            try
            {
                // If the diary cannot be written, the refusal is recorded only on stderr.
                new LorsaNex.Residente.DiarioDoAgente(null).Escrever(
                    $"PARTIDA RECUSADA pid={System.Environment.ProcessId} — o instalador está em andamento ({fraseDoSinal})");
            }
            catch (System.Exception erro) when (
                erro is System.IO.IOException or System.UnauthorizedAccessException)
            {
                // Sem diário não há recado — a saída de cima já avisou.
            }

            return ExitCodes.InstaladorEmAndamento;
        }

        // A null server means another Agent already owns this user's channel. The server is
        // disposed at the end of Run.
        using var server = AgentServer.TryStart(endpointEfetivo, databasePath, PlatformExtractors.ForThisPlatform());
        if (server is null)
        {
            System.Console.Error.WriteLine("Já existe um LorsaNex em execução para este usuário.");
            System.Console.Error.WriteLine($"Canal: {endpointEfetivo.PipeName}");
            return ExitCodes.AgentAlreadyRunning;
        }

        // O Visual nasce depois do canal. Uma falha nativa dele (ABI, DLL
        // ausente, imagem de outra arquitetura) não impede o Agent de abrir:
        // fica declarada no console e no diário, e o resto segue.
        ServicoVisualDoAgente? visual = null;
        string? motivoDoVisualIndisponivel = null;
        try
        {
            // The folder list is passed as a function, so the index is read when PastasAutorizadas
            // calls it, not here. If ParaEstaPlataforma returns null, there is simply no Visual
            // and no reason is recorded.
            visual = PlatformVisual.ParaEstaPlataforma(new PastasAutorizadas(() => PastasDoIndice(databasePath)));
            if (visual is not null)
            {
                server.ComVisual(visual);
            }
        }
        catch (System.Exception erro) when (
            erro is System.IO.IOException
                or System.UnauthorizedAccessException
                or System.InvalidOperationException
                or System.TypeInitializationException
                or System.DllNotFoundException
                or System.BadImageFormatException
                or System.EntryPointNotFoundException)
        {
            visual = null;
            // The reason is kept because the diary only exists inside the try below. It is written
            // there.
            motivoDoVisualIndisponivel = DescreverFalhaDoVisual(erro);
            System.Console.WriteLine($"  Visual  INDISPONÍVEL: {motivoDoVisualIndisponivel}");
        }

        RelatarConta(databasePath);

        using var stop = new System.Threading.CancellationTokenSource();
        System.ConsoleCancelEventHandler onCancel = (_, e) =>
        {
            // Setting e.Cancel keeps Ctrl+C from killing the process, so Serve returns and the
            // shutdown lines and the finally still run.
            e.Cancel = true;
            stop.Cancel();
            System.Console.WriteLine();
            System.Console.WriteLine("  Encerrando… (o pedido em andamento será concluído)");
        };
        // This is removed in the finally, so the handler does not outlive Run.
        System.Console.CancelKeyPress += onCancel;

        try
        {
            // O diário registra a vida do Agent a partir daqui.
            var diario = new LorsaNex.Residente.DiarioDoAgente(null);

            // A vigia do instalador só roda numa execução real, não quando o
            // canal veio dado por fora.
            if (endpoint is null)
            {
                // The watch gets the stop source itself, so it can end the Agent.
                LorsaNex.Instalacao.VigiaDoInstalador.Vigiar(
                    System.AppContext.BaseDirectory,
                    stop,
                    diario.Escrever);
            }

            diario.Escrever($"═══ AGENT INICIADO pid={System.Environment.ProcessId} · {MarcaDaEntrega.Minha.LinhaDePartida} ═══");

            // Elevado sem poder voltar ao usuário comum, a janela comum não
            // alcança o canal.
            if (Valvotra.Core.Atualizacao.SemElevacao.ElevadoComTokenDividido())
            {
                diario.Escrever(
                    "★ AGENT ELEVADO: não foi possível reabrir como o usuário comum desta sessão — a janela comum não falará com ele.");
            }

            diario.Escrever(
                "PAR — arbitragem=valvotra-par-menor-sid-v2 prontidao=valvotra-par-prontidao-v2 diag=valvotra-diag-miniaturas-v1");

            // A sessão da conta também escreve no diário.
            LorsaNex.Conta.ServicoDeSessao.Diario = diario.Escrever;
            if (motivoDoVisualIndisponivel is not null)
            {
                diario.Escrever(
                    $"VISUAL — INDISPONÍVEL nesta máquina: {motivoDoVisualIndisponivel} · busca por texto, atendimento e downloads seguem funcionando; a indexação visual NÃO roda e nada é marcado como concluído.");
            }

            if (visual is not null)
            {
                // The diary is set before Despertar, so any messages from waking up are recorded.
                visual.Diario = diario.Escrever;

                // O Visual acorda na entrada, igual ao índice textual, sem
                // esperar um pedido de busca ou uma gravação.
                try
                {
                    visual.Despertar("agent iniciou");
                }
                catch (System.Exception erro)
                when (erro is System.IO.IOException or System.InvalidOperationException or System.UnauthorizedAccessException)
                {
                    diario.Escrever($"Visual · não despertou: {erro.Message}");
                }
            }

            System.Console.WriteLine("Valvotra — Agent em execução");
            System.Console.WriteLine();
            System.Console.WriteLine($"  Canal   {server.PipeName}");
            System.Console.WriteLine($"  Banco   {server.DatabasePath}");
            System.Console.WriteLine($"  Diário  {diario.Caminho}");
            System.Console.WriteLine();
            System.Console.WriteLine("  Este processo é o único que escreve no índice.");
            System.Console.WriteLine("  A janela e os outros comandos leem o banco direto, em só-leitura.");
            System.Console.WriteLine();
            System.Console.WriteLine("  Ctrl+C para parar.");
            System.Console.WriteLine();

            // O Relay liga este aparelho aos outros da conta; o Visual, quando
            // existe, atende as buscas e as miniaturas pedidas por eles.
            using var relay = new LorsaNex.Residente.RelayDoAgente(
                databasePath,
                null,
                null,
                mensagem =>
                {
                    System.Console.WriteLine($"  Relay   {mensagem}");
                    diario.Escrever(mensagem);
                },
                null,
                null,
                null,
                visual is null ? null : visual.BuscarParaOutroAparelhoAsync,
                visual is null ? null : visual.CapacidadeParaAnuncio,
                visual is null ? null : new LorsaNex.Par.ProdutorDeMiniaturasRemotas(
                    visual.MiniaturasRemotasDisponiveis,
                    visual.GerarMiniaturaRemota,
                    () => visual.MiniaturasRemotasSuportadas));
            diario.Escrever(
                $"MINIATURAS — regra=valvotra-miniaturas-pesquisador-v2 "
                + $"suportadas={visual?.MiniaturasRemotasSuportadas ?? false}");
            // The lambda reads relay.Estado on every query, so the server always sees the current
            // state.
            server.AcompanharRelay(() =>
            {
                var estado = relay.Estado;
                return (estado.Conectado, estado.Desde, estado.BuscasAtendidas, estado.Atendimento);
            });

            // O placar dos outros aparelhos da conta.
            server.AcompanharSemaforo(relay.Cores);

            // Quando cada aparelho foi visto pela última vez.
            server.AcompanharUltimaPresenca(relay.UltimaPresenca);

            // Por aparelho: quem tem a busca visual ligada, quem ainda não está
            // pronto e quem aceita ser explorado.
            server.AcompanharVisualHabilitado(relay.VisualHabilitado);
            server.AcompanharBuscaNaoPronta(relay.BuscaNaoPronta);
            server.AcompanharExplorar(relay.ExplorarPorAparelho);

            // Se a capacidade do Visual mudar, a presença é reanunciada e as
            // miniaturas são revogadas quando deixam de estar disponíveis.
            if (visual is not null)
            {
                // Handlers run in the order they were subscribed: presence is reannounced before
                // thumbnails are revoked.
                visual.CapacidadeTalvezMudou += relay.ReanunciarPresenca;
                visual.CapacidadeTalvezMudou += relay.RevogarMiniaturasSeIndisponiveis;
            }

            // O cliente dono dos downloads guia o seu Relay pelo IPC. Se o Relay
            // ainda não nasceu, nunca devolve "pronto" — o chamador pode tentar de
            // novo em seguida.
            server.AcompanharDownloads(
                (pedido, aoProgredir, cancelamento) =>
                {
                    // Downloads is read once, so the null check and the call use the same
                    // instance.
                    var downloads = relay.Downloads;
                    if (downloads is null)
                    {
                        // This reply has an empty GUID and "falhou"; nothing was started, so there
                        // is nothing to cancel.
                        return System.Threading.Tasks.Task.FromResult(new LorsaNex.Ipc.AgentDownloadPayload(
                            System.Guid.Empty.ToString(),
                            "falhou",
                            0,
                            0,
                            null,
                            null,
                            "Este computador ainda não está pronto para baixar.",
                            0,
                            0,
                            null));
                    }

                    return downloads.BaixarAsync(pedido, aoProgredir, cancelamento);
                },
                (id, origem) => relay.Downloads?.Cancelar(id, origem) ?? false,
                () =>
                {
                    var downloads = relay.Downloads;
                    if (downloads is null)
                    {
                        return System.Array.Empty<LorsaNex.Ipc.AgentCopiaRecebida>();
                    }

                    var feitas = new List<LorsaNex.Ipc.AgentCopiaRecebida>();
                    feitas.AddRange(
                        System.Linq.Enumerable.Select(
                            downloads.Recebidos(),
                            c => new LorsaNex.Ipc.AgentCopiaRecebida(
                                c.ValvotraId,
                                c.Titulo,
                                c.CaminhoRelativo,
                                c.Caminho,
                                c.Nome,
                                c.Tamanho)));

                    return feitas;
                });

            // O pesquisador guia as próprias miniaturas pelo mesmo Relay.
            server.AcompanharMiniaturasRemotas(
                (pedido, cancelamento) =>
                {
                    // Read once for the same reason as Downloads. "sem-par" tells the searcher
                    // that no relay service exists yet.
                    var servico = relay.MiniaturasRemotas;
                    if (servico is null)
                    {
                        return System.Threading.Tasks.Task.FromResult(
                            new LorsaNex.Ipc.AgentMiniaturaRemotaPayload(
                                pedido.TransferId,
                                "falhou",
                                null,
                                0,
                                0,
                                null,
                                "sem-par"));
                    }

                    return servico.PedirAsync(pedido, cancelamento);
                },
                id => relay.MiniaturasRemotas?.Cancelar(id) ?? false,
                relay.MiniaturasSuportadas);

            // O pesquisador pergunta aos aparelhos abertos se o outro encontra o
            // arquivo também.
            server.AcompanharBuscaPeloPar(relay.PerguntarBuscaPeloParAsync);

            server.AcompanharBuscaPeloParPorAparelho(relay.BuscaPeloParPorAparelho);

            // Os envios entre aparelhos: o tratamento dos pedidos, os não
            // visualizados e os recebimentos.
            server.AcompanharEnvio(
                relay.Envio.Tratar,
                relay.Envio.NaoVisualizados,
                relay.Envio.Recebimentos);

            // This is null on platforms without printing support. The Relay then has no print
            // destination.
            var impressao = PlatformImpressao.ParaEstaPlataforma(diario.Escrever);
            if (impressao is not null)
            {
                relay.LigarImpressao(impressao);
                diario.Escrever("IMPRESSAO — destino ligado; a capacidade só é anunciada se houver permissão, impressora escolhida e ela existindo no Windows.");
            }

            // The Relay's Impressao and OrigemDeImpressao are read on every request.
            server.AcompanharImpressao(pedido => TratarImpressao(relay.Impressao, relay.OrigemDeImpressao, pedido));
            server.AcompanharLivro(relay.ReconciliarLivroPelaJanelaAsync);

            // A autoatualização só roda numa execução real.
            if (endpoint is null)
            {
                var atualizador = LorsaNex.Residente.AtualizadorDoAgente.Criar(diario.Escrever);
                if (atualizador is not null)
                {
                    server.AcompanharAtualizacao(atualizador.Tratar);
                    // This is started without awaiting it and runs until stop is cancelled.
                    atualizador.RodarAsync(stop.Token);
                }
            }

            // O uso remoto depende do que o servidor responder para o plano.
            if (endpoint is null)
            {
                var usoRemoto = LorsaNex.Residente.UsoRemotoDoAgente.Criar(
                    relay.CredencialDaContaCoerenteAsync,
                    new LorsaNex.Conta.IdentidadeDoAparelho(null),
                    diario.Escrever);

                // The plan gate is connected before the Negou handler is attached.
                LorsaNex.Conta.PortaoDoPlano.Ligar(usoRemoto.Controle);

                // A sentença que desliga encerra as sessões abertas agora.
                usoRemoto.Controle.Negou +=
                    () => relay.EncerrarSessoesPeloPlano(usoRemoto.Controle.Atual.Motivo);

                // Os pares abertos são encerrados pelo mesmo caminho das sessões.
                usoRemoto.Pares.ParesAbertos = relay.ParesComSessao;
                usoRemoto.Pares.Encerrar = relay.EncerrarSessoesDoParPeloPlano;
                LorsaNex.Conta.PortaoDoPlano.LigarPares(usoRemoto.Pares);

                server.AcompanharUsoRemoto(usoRemoto.Tratar, usoRemoto.NoEstado);
                // This is not awaited either. It runs until stop.Token is cancelled.
                usoRemoto.Controle.RodarAsync(stop.Token);
            }
            // The approval loop reconciles the Livro through the same Relay path the window uses.
            var limpador = new LorsaNex.Residente.AprovacaoDeAvaliacaoDoAgente(
                relay.CredencialDaContaCoerenteAsync,
                relay.ReconciliarLivroPelaJanelaAsync,
                new LorsaNex.Conta.IdentidadeDoAparelho(null),
                mensagem =>
                {
                    System.Console.WriteLine($"  Aval.   {mensagem}");
                    diario.Escrever(mensagem);
                });
            limpador.RunAsync(stop.Token);

            // The trust check always finishes before the Relay serves. Its failures are only
            // logged, so the Relay starts anyway.
            var atendimentoTask = AtenderDepoisDaConfianca(relay, diario, stop.Token);
            // CancellationToken.None makes this log line run even after stop. It only writes to
            // the diary and never rethrows.
            _ = atendimentoTask.ContinueWith(
                terminada =>
                {
                    diario.Escrever(terminada.Exception is { } erro
                        ? $"★★ ATENDIMENTO CAIU — exceção não tratada: {erro.GetBaseException().Message}"
                        : "atendimento encerrado.");
                },
                System.Threading.CancellationToken.None,
                System.Threading.Tasks.TaskContinuationOptions.ExecuteSynchronously,
                System.Threading.Tasks.TaskScheduler.Default);
            // Everything below runs only after Serve returns.
            server.Serve(stop.Token);

            // Depois do Ctrl+C o Relay tem até dois segundos para terminar;
            // passado isso, segue encerrando em segundo plano.
            if (!atendimentoTask.Wait(System.TimeSpan.FromSeconds(2)))
            {
                System.Console.WriteLine("  Relay   encerrando em segundo plano.");
            }

            System.Console.WriteLine("Agent encerrado.");
            diario.Escrever($"═══ AGENT ENCERRADO pid={System.Environment.ProcessId} (saída limpa) ═══");
            return ExitCodes.Success;
        }
        finally
        {
            // The Relay is already disposed when the try exits. Visual is disposed here, then stop
            // and server as Run ends.
            visual?.Dispose();
            System.Console.CancelKeyPress -= onCancel;
        }
    }

    /// <summary>
    /// Traduz o pedido IPC de impressão: os pedidos de quem manda imprimir vão
    /// para a origem; os de configuração, para o destino deste computador.
    /// </summary>
    private static LorsaNex.Ipc.AgentResponse TratarImpressao(
        LorsaNex.Residente.ImpressaoDoAgente? destino,
        LorsaNex.Residente.ImpressaoDaOrigem? origem,
        LorsaNex.Ipc.AgentRequest pedido)
    {
        // Send-side commands are checked before the destination null check. A computer that does
        // not receive print jobs can still send them.
        if (pedido.Command is "impressao-destinos" or "impressao-impressoras" or "impressao-imprimir" or "impressao-trabalho")
        {
            return origem is null
                ? LorsaNex.Ipc.AgentResponse.Failure("uso", "Este computador não manda imprimir em outros aparelhos.")
                : origem.Tratar(pedido);
        }

        if (destino is null)
        {
            return LorsaNex.Ipc.AgentResponse.Failure("uso", "Este computador não recebe pedidos de impressão.");
        }

        switch (pedido.Command)
        {
            case "impressao-configuracao":
                {
                    var partida = destino.Configuracao();
                    // The configuration goes in the 15th of 25 positional arguments. Defining a
                    // configuration fills the same slot.
                    return new AgentResponse(true, null, null, null, null, null, null, null, null, null, null, null, null, null, partida, null, null, null, null, null, null, null, null, null, null);
                }

            case "impressao-definir":
                {
                    // A missing flag is rejected instead of defaulting to on or off.
                    if (pedido.PermitirImpressao is null)
                    {
                        return LorsaNex.Ipc.AgentResponse.Failure("uso", "O pedido não disse se a impressão fica ligada.");
                    }

                    var permitir = pedido.PermitirImpressao.Value;

                    var estado = destino.Definir(
                        permitir,
                        pedido.ImpressorasEscolhidas ?? System.Array.Empty<string>());
                    // A null from Definir means the configuration was not saved.
                    return estado is null
                        ? LorsaNex.Ipc.AgentResponse.Failure("impressao", "Não deu para salvar a configuração de impressão.")
                        : new AgentResponse(true, null, null, null, null, null, null, null, null, null, null, null, null, null, estado, null, null, null, null, null, null, null, null, null, null);
                }

            default:
                return LorsaNex.Ipc.AgentResponse.Failure("uso", "Pedido de impressão desconhecido.");
        }
    }

    // Descreve a falha do Visual: a cadeia de exceções, o onnxruntime.dll
    // carregado no processo, a bitness e o sistema operacional.
    private static string DescreverFalhaDoVisual(System.Exception erro)
    {
        var cadeia = new System.Collections.Generic.List<string>();
        // At most 4 exceptions are listed, outermost first, joined by " ← ". For example: "A: x ←
        // B: y".
        for (System.Exception? atual = erro; atual is not null && cadeia.Count < 4; atual = atual.InnerException)
        {
            cadeia.Add($"{atual.GetType().Name}: {atual.Message}");
        }

        var onnx = "onnxruntime.dll NÃO carregado neste processo";
        try
        {
            // If listing modules fails with one of the caught types, the description still comes
            // out with a note in place of the onnxruntime line.
            foreach (System.Diagnostics.ProcessModule modulo in System.Diagnostics.Process.GetCurrentProcess().Modules)
            {
                if (string.Equals(modulo.ModuleName, "onnxruntime.dll", System.StringComparison.OrdinalIgnoreCase))
                {
                    onnx = $"onnxruntime.dll carregado de {modulo.FileName} · versão {(modulo.FileVersionInfo.FileVersion ?? "?")}";
                    break;
                }
            }
        }
        catch (System.Exception listando) when (listando is System.InvalidOperationException or System.ComponentModel.Win32Exception or System.NotSupportedException or System.UnauthorizedAccessException)
        {
            onnx = $"módulos do processo ilegíveis ({listando.GetType().Name})";
        }

        // Example output: "DllNotFoundException: … · onnxruntime.dll NÃO carregado neste processo
        // · processo x64 · SO … / X64".
        return $"{string.Join(" ← ", cadeia)} · {onnx} · processo {(System.Environment.Is64BitProcess ? "x64" : "x86")} · SO {System.Runtime.InteropServices.RuntimeInformation.OSDescription} / {System.Runtime.InteropServices.RuntimeInformation.OSArchitecture}";
    }

    private static async System.Threading.Tasks.Task AtenderDepoisDaConfianca(
        LorsaNex.Residente.RelayDoAgente relay,
        LorsaNex.Residente.DiarioDoAgente diario,
        System.Threading.CancellationToken token)
    {
        // ConferirConfianca catches its own errors, so RunAsync runs even when the check fails.
        await ConferirConfianca(relay, diario, token);
        await relay.RunAsync(token);
    }

    /// <summary>
    /// Confere a confiança E2EE dos aparelhos da conta antes de o Relay
    /// começar a atender, em modo somente leitura.
    /// </summary>
    private static async System.Threading.Tasks.Task ConferirConfianca(
        LorsaNex.Residente.RelayDoAgente relay,
        LorsaNex.Residente.DiarioDoAgente diario,
        System.Threading.CancellationToken token)
    {
        try
        {
            // A sessão é a do Relay: um só renovador por processo (o refresh token é de uso único;
            // uma segunda sessão lida do mesmo arquivo o reusaria e o servidor encerraria as duas).
            await new LorsaNex.Conta.ConfiancaDoAgente(
                relay.CredencialDaContaCoerenteAsync,
                new LorsaNex.Conta.IdentidadeDoAparelho(null),
                new LorsaNex.Conta.RegistroDeAparelhos(
                    System.Environment.GetEnvironmentVariable("VALVOTRA_SERVIDOR") ?? "https://projeto.example",
                    "<SUPABASE_PUBLISHABLE_KEY>",
                    null),
                LorsaNex.Conta.ConfiancaDoAgente.GuardaSomenteLeitura,
                mensagem =>
                {
                    System.Console.WriteLine($"  E2EE    {mensagem}");
                    diario.Escrever(mensagem);
                },
                LorsaNex.Conta.ConfiancaDoAgente.CachePorConta,
                null)
                .AplicarAsync(token);
        }
        catch (System.OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Parada limpa durante a consulta.
        }
        catch (System.Exception erro)
        {
            // Any error other than cancellation ends up here. The Relay still starts afterwards.
            diario.Escrever($"A confiança E2EE não pôde ser conferida ({erro.GetType().Name}): {erro.Message}");
        }
    }
}
