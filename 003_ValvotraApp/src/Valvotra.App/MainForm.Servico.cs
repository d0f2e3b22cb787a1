/*
 * Handles the window side of remote downloads, opening received files, the folder list, starting
 * the agent, update checks, the footer status text, shutdown cleanup and the folder filter over
 * search results. A download starts in Baixar, which marks the row "solicitando" and calls
 * _service.Baixar on a pool thread. Each progress payload and the final outcome come back through
 * Publicar and NaInterface to AplicarEstado, which replaces the _downloads entry for
 * ChaveDoItem.Texto and repaints the row through _ritmo. An iCloud outcome asks the user and, on
 * consent, runs Baixar again with autorizarNuvem true. ShowStatus builds the footer from the
 * offline and update strips, and ConferirAtualizacao refreshes the update strip.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.IO;
using System.Net.NetworkInformation;
using Microsoft.Data.Sqlite;
using LorsaNex;
using LorsaNex.Catalogo;
using LorsaNex.Conta;
using LorsaNex.Index;
using LorsaNex.Indexing;
using LorsaNex.Ipc;
using LorsaNex.Par;
using LorsaNex.Relay;
using Valvotra.App.Visual;
using Valvotra.Core.Atualizacao;
using Valvotra.Core.Apresentacao;

namespace Valvotra.App;

// A janela do Valvotra. Conversa com o serviço do agente para pastas, buscas, downloads
// e atualização.
internal sealed partial class MainForm : Form
{
    /// <summary>
    /// A blank or whitespace motivo falls back to the fixed iCloud text. The method returns true
    /// only when the dialog result is the button that BotoesDoConvite.Montar returned for this
    /// page.
    /// </summary>
    private bool PerguntarSeBaixaDoICloud(string motivo)
    {
        var pagina = new TaskDialogPage
        {
            Caption = "Foto no iCloud",
            Heading = "Foto no iCloud",
            Text = string.IsNullOrWhiteSpace(motivo)
                ? "Esta foto está no iCloud. O Valvotra precisa baixá-la no aparelho de origem para abri-la."
                : motivo,
            Icon = TaskDialogIcon.Information,
            AllowCancel = true
        };
        var baixar = BotoesDoConvite.Montar(pagina);

        return TaskDialog.ShowDialog(this, pagina, TaskDialogStartupLocation.CenterOwner) == baixar;
    }

    // Baixa o que está selecionado, a menos que aquele arquivo já esteja baixando.
    private void BaixarSelecionado()
    {
        // Without a selected row, nothing happens.
        if (ChaveDoSelecionado() is not { } chave) return;
        // Only an entry still in progress blocks a new request. A finished or failed entry for the
        // same key lets the download start again.
        if (_downloads.TryGetValue(chave.Texto, out var estado) && estado.EmAndamento)
        {
            ShowStatus("Este arquivo já está baixando.");
            return;
        }

        // The first attempt never authorizes the cloud copy. Only the iCloud prompt path calls
        // Baixar with true.
        Baixar(chave, autorizarNuvem: false);
    }

    // O pedido ao serviço corre fora da thread da janela; o que ele devolve volta pela
    // NaInterface e aparece na faixa da linha.
    private void Baixar(ChaveDoItem chave, bool autorizarNuvem)
    {
        // texto is the key into _downloads and the key that RepintarCartao uses to find the row.
        var texto = chave.Texto;
        // Origem fora do ar: a linha já diz isso, sem pedido ao serviço.
        var aparelho = _ultimosRemotos.FirstOrDefault(a =>
            string.Equals(a.ValvotraId.ToString("d"), chave.ValvotraId, StringComparison.OrdinalIgnoreCase));
        // An origin missing from _ultimosRemotos does not block the request. Only a known device
        // that ForaDoAr reports as offline skips the service call.
        if (aparelho is not null && ForaDoAr(aparelho))
        {
            _downloads[texto] = new DownloadNaJanela(
                "origem_offline",
                0L, 0L, null, null,
                DownloadNaJanela.TextoOrigemOffline(aparelho.NomeExibido));
            RepintarCartao(texto, _downloads[texto]);
            return;
        }
        // "solicitando" aparece na hora do clique; depois disso, quem manda é o que o
        // serviço devolveu (AplicarEstado).
        _downloads[texto] = new DownloadNaJanela("solicitando", 0L, 0L, null, null);
        RepintarCartao(texto, _downloads[texto]);

        // tidVisto is captured only by the progress callback below, so it compares successive
        // transfer ids within this one request.
        string? tidVisto = null;
        _ = Task.Run(() =>
        {
            // The call runs on the pool thread. Every payload it reports goes through Publicar, so
            // _downloads and the row are only changed on the window thread.
            var desfecho = _service.Baixar(
                chave.ValvotraId, chave.Titulo, chave.Caminho,
                progresso =>
                {
                    // Um transferId diferente do que já tinha sido visto fica anotado no diário.
                    if (Guid.TryParse(progresso.TransferId, out var t) && t != Guid.Empty)
                    {
                        var a = t.ToString();
                        // The first valid id is only recorded, and a later different id writes the
                        // diary entry. Unparsable or empty ids are ignored and leave tidVisto
                        // unchanged.
                        if (tidVisto is not null && !string.Equals(tidVisto, a, StringComparison.Ordinal))
                            DiarioDaJanela.Escrever(
                                DiagnosticoDaJanela.Download(chave.ValvotraId, "agent", "repeticao-antes-do-inicio"));
                        tidVisto = a;
                    }

                    Publicar(texto, progresso);
                },
                chave.Identidade,
                chave.Assinatura,
                autorizarNuvem);
            // The outcome and the prompt are queued in one NaInterface call, so the row shows the
            // outcome before the dialog opens. The return skips Publicar, the failure message and
            // the opening of the file.
            if (ConviteDoICloud.DevePerguntar(desfecho.Estado, autorizarNuvem))
            {
                NaInterface(() =>
                {
                    AplicarEstado(texto, desfecho);
                    PerguntarSobreOICloud(chave, desfecho.Motivo);
                });
                return;
            }
            Publicar(texto, desfecho);
            // A failure with a non-empty Motivo is also shown in the status bar. A failure without
            // one only shows on the row.
            if (desfecho.Estado == "falhou" && desfecho.Motivo is { Length: > 0 } recado)
                NaInterface(() => ShowStatus(recado));
            // This still runs on the pool thread, and AbrirCaminho posts itself back to the window
            // thread.
            if (desfecho.Estado == "recebido")
                AbrirCaminho(desfecho.CaminhoFinal!, abrirPasta: false);
        });
    }

    private void PerguntarSobreOICloud(ChaveDoItem chave, string motivo)
    {
        // This runs through NaInterface, so the form can have been disposed between queuing and
        // running. In that case no dialog is shown.
        if (IsDisposed) return;

        var pagina = new TaskDialogPage
        {
            Caption = "Foto no iCloud",
            Heading = "Foto no iCloud",
            Text = string.IsNullOrWhiteSpace(motivo)
                ? "Esta foto está no iCloud. O Valvotra precisa baixá-la no aparelho de origem para abri-la."
                : motivo,
            Icon = TaskDialogIcon.Information,
            AllowCancel = true
        };
        var baixar = BotoesDoConvite.Montar(pagina);

        // Any result other than the download button, including cancelling the dialog, leaves
        // nothing downloaded.
        if (TaskDialog.ShowDialog(this, pagina, TaskDialogStartupLocation.CenterOwner) != baixar)
        {
            ShowStatus("Nada foi baixado.");
            return;
        }

        // The whole flow runs again, with the offline check and the "solicitando" state, this time
        // authorizing the cloud copy.
        Baixar(chave, autorizarNuvem: true);
    }

    private void Publicar(string chave, AgentDownloadPayload payload)
    {
        // A payload that arrives after the form is disposed, or before its handle exists, is
        // dropped.
        NaInterface(() => AplicarEstado(chave, payload));
    }

    private void AplicarEstado(string chave, AgentDownloadPayload payload)
    {
        // The entry is replaced whole, not merged, so the latest payload alone decides the row's
        // state.
        var novo = DownloadNaJanela.De(payload);
        _downloads[chave] = novo;
        RepintarCartao(chave, novo);
    }

    // Chamada de fora da thread da janela: com a janela já fechada, ou sem handle, não há
    // o que fazer.
    private void NaInterface(Action trabalho)
    {
        // Calls from pool threads and timer continuations come through here. Without a handle,
        // BeginInvoke cannot post to the window thread.
        if (IsDisposed || !IsHandleCreated) return;

        // BeginInvoke queues the work without waiting. If the handle is destroyed between the
        // check and the call, the InvalidOperationException is swallowed and the work is lost.
        try { BeginInvoke(trabalho); } catch (InvalidOperationException) { }
    }

    private void RepintarCartao(string chave, DownloadNaJanela estado)
    {
        // _ritmo decides from the key, the new state, the row index from _mapa and the current
        // time whether to paint and at which index. When it declines, nothing is invalidated.
        var decisao = _ritmo.Decidir(chave, estado, _mapa.Linha(chave), DateTimeOffset.UtcNow);
        if (!decisao.Pintar) return;

        // An index beyond the current item count, after the list has shrunk, is ignored instead of
        // asking for a rectangle that does not exist.
        if (decisao.Indice >= _results.Items.Count) return;
        _results.RepintarItem(_results.GetItemRectangle(decisao.Indice));
    }

    private void CancelarSelecionado()
    {
        // Da linha selecionada.
        if (ChaveDoSelecionado() is not { } chave) return;
        // Cancelling needs an in-progress entry with a non-empty TransferId. While the row is
        // still "solicitando" without an id, the command does nothing.
        if (!_downloads.TryGetValue(chave.Texto, out var estado) || !estado.EmAndamento
            || estado.TransferId is not { Length: > 0 } transferId) return;

        ShowStatus("Cancelando…");
        // O pedido de cancelamento fica gravado no diário da janela.
        AnotarCancelamentoDeDownload(transferId, "comando-da-linha");
        // The request is fire-and-forget. The row only changes when the service later reports a
        // new state through the download callbacks.
        _ = Task.Run(() => _service.CancelarDownload(transferId, "comando-da-linha"));
    }

    private static void AnotarCancelamentoDeDownload(string transferId, string origem)
    {
        // The diary line carries the id shortened by IdCurto and the origin normalized by
        // OrigensDoCancelamento.
        DiarioDaJanela.Escrever($"DOWNLOAD — cancelamento pedido tid={IdCurto.De(transferId)} origem={OrigensDoCancelamento.Normalizar(origem)}");
    }

    // O arquivo já chegou: abrir direto, sem pedir de novo.
    private void AbrirRecebido(bool abrirPasta)
    {
        if (ChaveDoSelecionado() is not { } chave) return;
        // A selected row with no _downloads entry does nothing. Otherwise the stored CaminhoFinal
        // is opened without a new request to the service.
        if (!_downloads.TryGetValue(chave.Texto, out var estado)) return;

        AbrirCaminho(estado.CaminhoFinal!, abrirPasta);
    }

    // Um arquivo que não pode ser aberto agora (dispositivo ou armazenamento desconectado)
    // vira um aviso na linha de estado e numa caixa de mensagem.
    private void AbrirCaminho(string caminho, bool abrirPasta)
    {
        // The method can be called from any thread. Off the window thread it posts itself back,
        // and if posting fails the open is dropped.
        if (InvokeRequired)
        {
            try { BeginInvoke(() => AbrirCaminho(caminho, abrirPasta)); }
            catch (InvalidOperationException)
            { }
            return;
        }

        // PodeAbrir is checked first, so an unreachable path gets the warning without launching
        // Explorer or an associated program.
        if (!LorsaNex.Ipc.AberturaDoRecebido.PodeAbrir(caminho))
        {
            AvisarQueNaoAbriu("Este arquivo não está disponível no momento. Verifique se o dispositivo ou armazenamento onde ele está conectado está disponível.");
            return;
        }

        try
        {
            // abrirPasta chooses between showing the file selected in Explorer and opening it with
            // the program Windows associates with it.
            if (abrirPasta)
                // /select, destaca o arquivo dentro da pasta em vez de abrir a pasta por cima.
                Process.Start("explorer.exe", $"/select,\"{caminho}\"")?.Dispose();
            else
                // Sem programa ligado a este tipo de arquivo, o Windows responde não, e só.
                AberturaPeloSistema.Abrir(caminho)?.Dispose();
        }
        catch (Win32Exception ex)
        {
            // Windows error 1155 means no application is associated with the file type. Every
            // other Win32 error falls back to the unavailable-file message.
            AvisarQueNaoAbriu(ex.NativeErrorCode == 1155
                ? "Não há um programa associado a este tipo de arquivo no Windows. " +
                  "O arquivo continua no lugar — escolha um programa para abri-lo pelo Explorador."
                : "Este arquivo não está disponível no momento. Verifique se o dispositivo ou armazenamento onde ele está conectado está disponível.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AvisarQueNaoAbriu("Este arquivo não está disponível no momento. Verifique se o dispositivo ou armazenamento onde ele está conectado está disponível.");
        }
    }

    private void AvisarQueNaoAbriu(string mensagem)
    {
        ShowStatus(mensagem);
        // Each failure to open is reported twice: once in the footer and once in a modal warning
        // box owned by this form.
        MessageBox.Show(this, mensagem, "Valvotra",
            MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    private void ReloadFolders()
    {
        IReadOnlyList<IndexedFolder> folders = Array.Empty<IndexedFolder>();
        // If the fetch fails with an expected error, Guard has already reported it. The list,
        // _ultimasPastas and the probe are then left as they were.
        if (!Guard(() => folders = _service.Folders())) return;

        _ultimasPastas = folders;
        PreencherPastas(folders);

        // The probe receives the same list that was just stored and shown.
        SondarPastas(folders);
    }

    private void PreencherPastas(IReadOnlyList<IndexedFolder> folders)
    {
        // BeginUpdate + seleção restaurada: a pasta que estava escolhida continua escolhida.
        var anterior = SelectedFolder()?.AbsolutePath;
        // BeginUpdate and EndUpdate keep the list from redrawing once per added item.
        _folders.BeginUpdate();
        _folders.Items.Clear();
        foreach (var folder in folders)
        {
            var indice = _folders.Items.Add(folder);
            // The comparison ignores case. If the previously chosen path is no longer in the list,
            // nothing is selected.
            if (anterior is not null && string.Equals(folder.AbsolutePath, anterior, StringComparison.OrdinalIgnoreCase))
                _folders.SelectedIndex = indice;
        }
        _folders.EndUpdate();

        // This runs after EndUpdate, so the remove and reindex buttons follow the restored
        // selection, or turn off when nothing was restored.
        AtualizarAlvoDasAcoesDePasta();

        // As alturas mudam com o estado da pasta; o Mono guarda a altura por item e só a refaz assim.
        _folders.RepintarEstrutura();

        AtualizarAvisoDasPastas();
    }

    private bool EnsureAgent(IWin32Window? dono = null)
    {
        // An agent that already answers returns true without changing the cursor or the status.
        if (_service.AgentState() is not null) return true;

        Cursor = Cursors.WaitCursor;
        ShowStatus("Iniciando acompanhamento…");
        bool subiu;
        // WaitForAgent blocks the window thread. The finally block restores the cursor even if the
        // call throws.
        try { subiu = _service.WaitForAgent(); }
        finally { Cursor = Cursors.Default; }
        if (subiu) return true;

        // The question is asked only after waiting has failed. Answering No returns false, and
        // search stays available.
        if (MessageBox.Show(dono ?? this,
                "O Valvotra não está acompanhando as suas pastas neste momento.\n\n" +
                "Sem isso a busca continua funcionando, mas adicionar, remover e reindexar " +
                "pastas não.\n\nAtivar agora?",
                "Valvotra", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            ShowStatus("A busca continua funcionando. Adicionar, remover e reindexar pastas, não.");
            return false;
        }

        Cursor = Cursors.WaitCursor;
        bool deuCerto;
        try { deuCerto = _service.TryStartAgent(); }
        finally { Cursor = Cursors.Default; }
        if (!deuCerto)
        {
            // The IOException is only a carrier: its message, the command to run in a terminal, is
            // what ShowError displays under the title.
            ShowError("O Valvotra não conseguiu se ativar.", new IOException(@"Abra um terminal e rode:  LorsaNex agente"));
            return false;
        }

        ShowStatus("Pronto — o Valvotra está acompanhando as suas pastas.");
        return true;
    }

    // Remover e reindexar operam sobre a linha escolhida; sem linha escolhida, ficam desligados.
    private void AtualizarAlvoDasAcoesDePasta()
    {
        // With a folder selected, the label names it and both folder actions are enabled. Without
        // one, both are disabled.
        if (SelectedFolder() is { } folder)
        {
            _alvoDaPasta.Text = $"Pasta selecionada: {folder.DisplayName}";
            _index.Enabled = true;
            _remove.Enabled = true;
        }
        else
        {
            _alvoDaPasta.Text = "Nenhuma pasta selecionada";
            _index.Enabled = false;
            _remove.Enabled = false;
        }
    }

    private IndexedFolder? SelectedFolder() => _folders.SelectedItem is IndexedFolder folder ? folder : null;

    /// <summary>
    /// The summary always lists every report counter. Warnings are added only for positive walk
    /// counts: UnreadableFolders 0 and UnreadableFiles 2 still add the clause, with "0 pasta(s) e 2
    /// arquivo(s)".
    /// </summary>
    private static string Describe(IndexingReport report, WalkPayload walk)
    {
        var text =
            $"{report.Found} encontrado(s): {report.Extracted} extraído(s), " +
            $"{report.MarkedWithoutText} sem texto, {report.Unchanged} inalterado(s), " +
            $"{report.Unreadable} ilegível(is), {report.CloudOnly} só na nuvem, " +
            $"{report.WithoutExtractor} sem extractor. " +
            $"{report.Removed} removido(s) do índice.";

        if (walk.UnreadableFolders > 0 || walk.UnreadableFiles > 0)
            text += $"  Atenção: {walk.UnreadableFolders} pasta(s) e {walk.UnreadableFiles} arquivo(s) sem permissão.";

        if (walk.SkippedByPolicy > 0)
            text += $"  {walk.SkippedByPolicy} item(ns) fora da política (Windows, node_modules, temporários).";

        return text;
    }

    /// <summary>
    /// Each CR and LF becomes one space and only the ends are trimmed, so "a\r\nb" becomes "a  b"
    /// with two spaces.
    /// </summary>
    private static string Flatten(string snippet) => snippet.Replace('\r', ' ').Replace('\n', ' ').Trim();

    /// <summary>
    /// Leaving the busy state enables all four controls without looking at the folder selection.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _add.Enabled = !busy;
        _remove.Enabled = !busy;
        _index.Enabled = !busy;
        _busca.Enabled = !busy;
        Cursor = busy ? Cursors.WaitCursor : Cursors.Default;
    }

    // Só os tipos de falha esperados viram aviso e false; o resto passa reto.
    private bool Guard(Action action)
    {
        // Only exceptions that IsExpected accepts are turned into an error box and false. Any
        // other exception propagates to the caller unchanged.
        try
        {
            action();
            return true;
        }
        catch (Exception ex) when (IsExpected(ex))
        {
            ShowError("A operação não pôde ser concluída.", ex);
            return false;
        }
    }

    private static bool IsExpected(Exception error) => error
        is IOException
        or UnauthorizedAccessException
        or SqliteException
        or IndexUnavailableException
        or Win32Exception;

    private void ShowError(string titulo, Exception error)
    {
        ShowStatus(titulo + " " + error.Message);
        MessageBox.Show(this, titulo + "\n\n" + error.Message, "Valvotra",
            MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

    // Atualização: conferência assíncrona pelo agente. A faixa fica no rodapé na frente do
    // estado, e o aviso abre a janela de atualização.
    private async Task ConferirAtualizacao()
    {
        // The flag prevents overlapping checks. It is cleared in finally, so a thrown exception
        // does not block later checks.
        if (_conferindoAtualizacao || IsDisposed) return;
        _conferindoAtualizacao = true;
        try
        {
            // A primeira conferência usa o comando de abertura e volta a conferir em 12s;
            // as seguintes só pedem o estado.
            var comando = _aberturaAvisada ? "atualizacao-estado" : "atualizacao-ao-abrir";
            var r = await Task.Run(() => new AgentClient().Atualizacao(comando));
            if (IsDisposed) return;
            // A null reply leaves _aberturaAvisada false, so the next check sends the opening
            // command again and no 12-second follow-up is scheduled.
            if (r is not null && !_aberturaAvisada)
            {
                _aberturaAvisada = true;
                // Exactly one follow-up is scheduled per successful opening check. The
                // continuation runs on the default scheduler and posts the next check to the
                // window thread, swallowing failures once the form has closed.
                _ = Task.Delay(TimeSpan.FromSeconds(12)).ContinueWith(_ =>
                {
                    if (IsDisposed || !IsHandleCreated) return;
                    try
                    {
                        BeginInvoke(async () => await ConferirAtualizacao());
                    }
                    catch (Exception ex) when (ex is ObjectDisposedException or InvalidOperationException)
                    { }
                }, TaskScheduler.Default);
            }
            // A null reply, or one without Atualizacao, clears both the current update and the
            // footer strip.
            var p = r?.Atualizacao;
            _atualizacaoAtual = p;
            _faixaDeAtualizacao = p is null
                ? null
                : TextosDaAtualizacao.Faixa(p.Tipo, p.AplicativoBloqueado, p.BuildDisponivel, p.ObrigatoriaDesde);
            // The hand cursor signals a clickable footer only while an update strip exists.
            _rodape.Cursor = _faixaDeAtualizacao is null ? Cursors.Default : Cursors.Hand;
            // Re-rendering the stored base text makes the new or cleared strip appear in front of
            // the current status.
            ShowStatus(_textoBaseDoEstado);
            if (p is not null && p.MostrarAviso)
            {
                // Obrigatória pode reabrir; opcional, uma vez.
                if (p.Tipo == "obrigatoria" || !_avisoDeAtualizacaoMostrado)
                {
                    // For an optional update, the first MostrarAviso opens the window and sets the
                    // flag, so later checks skip it. A mandatory update passes the outer test on
                    // every check, but the inner test opens it only while
                    // _obrigatoriaMostradaNestaSessao is false, and this call then sets that flag.
                    _avisoDeAtualizacaoMostrado = true;
                    if (p.Tipo != "obrigatoria" || !_obrigatoriaMostradaNestaSessao)
                    {
                        _obrigatoriaMostradaNestaSessao |= p.Tipo == "obrigatoria";
                        AbrirAtualizacao(p);
                    }
                }
            }
        }
        finally
        {
            _conferindoAtualizacao = false;
        }
    }

    // Abre o form em modo dono. Um FormAtualizacao já aberto segura a porta: nunca dois ao
    // mesmo tempo.
    private void AbrirAtualizacao(AgentAtualizacaoPayload p)
    {
        // Checking the owned forms keeps a second update window from stacking on an open one.
        if (OwnedForms.OfType<FormAtualizacao>().Any()) return;

        using var janela = new FormAtualizacao(
            () => new AgentClient(), p);
        // ShowDialog blocks until the update window closes. An outcome of Sair then closes the
        // main window as well.
        janela.ShowDialog(this);
        if (janela.Desfecho == DesfechoDaAtualizacao.Sair)
            Close();
    }

    private void ShowStatus(string texto)
    {
        // The text is stored without prefixes so that later strip changes can rebuild it. With
        // update strip "U", offline strip "O" and text "Pronto", the footer reads "U  ·  O  ·
        // Pronto".
        _textoBaseDoEstado = texto;
        // A faixa do modo offline vai na frente do estado.
        if (_conta?.FaixaOffline is { } faixa)
            texto = faixa + "  ·  " + texto;
        // A faixa da atualização vai na frente de tudo.
        if (_faixaDeAtualizacao is { } atualizacao)
            texto = atualizacao + "  ·  " + texto;
        _textoDeEstado = texto;
        // The footer is invalidated only when the composed text or _acompanhando differs from what
        // was last painted.
        if (string.Equals(_textoPintado, texto, StringComparison.Ordinal)
            && _acompanhandoPintado == _acompanhando)
            return;

        _textoPintado = texto;
        _acompanhandoPintado = _acompanhando;
        _rodape.Invalidate();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Each timer is stopped and its handler detached before disposal, so no tick runs against
        // a closing form.
        _progresso.Stop();
        _progresso.Tick -= OnProgressTick;
        _acessoOffline.Stop();
        _atualizacao.Stop();
        NetworkChange.NetworkAvailabilityChanged -= AoMudarARedeDoAcesso;
        // Filesystem and permission errors from AvaliarPasse are swallowed so that the remaining
        // cleanup still runs.
        try { _conta?.AvaliarPasse(); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        _progresso.Dispose();
        _aguardandoAprovacao.Stop();
        _aguardandoAprovacao.Tick -= AoAguardarAprovacao;
        _aguardandoAprovacao.Dispose();
        _avisoRecebidoRelogio.Dispose();
        // The search in flight is cancelled before its token source is disposed.
        _buscaEmVoo?.Cancel();
        _buscaEmVoo?.Dispose();
        _consultaLocal.Encerrar();
        _cancelarConvite?.Cancel();
        _cancelarConvite?.Dispose();
        // The nulled fields make later null-conditional uses skip the released objects.
        _cancelarConvite = null;
        _visual?.Dispose();
        _visual = null;
        _miniaturasRemotas?.Dispose();
        _miniaturasRemotas = null;
        _buscaRemota?.Dispose();
        // Avisa o serviço que a sessão de downloads desta janela acabou, com o motivo dela.
        try { _service.Cliente().SessaoDosDownloads(false, _motivoDoFimDaSessao); }
        catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException) { }
        // The base handler runs last, after every timer, token source and the agent session notice
        // have been handled.
        base.OnFormClosed(e);
    }

    // Filtro por pasta na busca.
    private Control ConstruirFiltroDePastasNaBusca()
    {
        // Both the button and the filter row's open request lead to AbrirEscolhaDasPastas. The
        // row's clear request goes to LimparFiltroDePastas.
        _botaoDoFiltroDePastas.Font = ValvotraTheme.Fonte(8F);
        _botaoDoFiltroDePastas.Click += (_, _) => AbrirEscolhaDasPastas();
        _escopoDaBusca.Controls.Add(_botaoDoFiltroDePastas);

        _linhaDoFiltroDePastas.PediuLimpar += (_, _) => LimparFiltroDePastas();
        _linhaDoFiltroDePastas.PediuAbrir += (_, _) => AbrirEscolhaDasPastas();

        return _linhaDoFiltroDePastas;
    }

    /// <summary>
    /// Builds one group per source and a parallel list of SinalDeParcial values, then passes both
    /// with the chosen folders to ComposicaoDoFiltroDePastas.Aplicar. The result is also kept in
    /// _ultimoFiltroDePastas.
    /// </summary>
    private ResultadoDoFiltroDePastas ComporFiltroDePastas(bool filtroAdmiteVisual)
    {
        var grupos = new List<GrupoDoFiltro>();
        var sinais = new List<SinalDeParcial>();

        // The local group and its signals exist only when the last search included this computer.
        if (_ultimaBuscaAqui)
        {
            var visuais = new List<LinhaFiltravel>();
            // Visual hits count only when the filter admits them and the visual section is
            // visible. Otherwise the local group carries an empty visual list.
            if (filtroAdmiteVisual && _visual is { SecaoVisivel: true } vLocal)
            {
                // Acerto visual que a busca de texto já trouxe não aparece duas vezes.
                var jaNoTexto = new HashSet<string>(
                    _ultimosLocais.Select(h => h.RowKey), StringComparer.Ordinal);
                // Hits are matched by RowKey with ordinal comparison, so a file already among the
                // text results is left out of the visual list.
                visuais = vLocal.Acertos
                    .Where(f => !jaNoTexto.Contains(f.RowKey))
                    .Select(f => new LinhaFiltravel(
                        f,
                        ComposicaoDoFiltroDePastas.DoVisualLocal(
                            ChaveLocal, f.FolderId, f.CaminhoRelativo, f.CaminhoAbsoluto,
                            _ultimasPastas)))
                    .ToList();

                // The local visual signal is added before the local text signal, so a remote
                // origin's signal is never the first entry.
                sinais.Add(new SinalDeParcial(
                    false,
                    vLocal.Carregando || vLocal.CarregandoMais,
                    vLocal.HaMais,
                    false,
                    0,
                    0));
            }

            // Every local text hit is included here; filtering by the chosen folders happens
            // later, in Aplicar.
            grupos.Add(new GrupoDoFiltro(
                ChaveLocal,
                "Este computador",
                _ultimosLocais.Select(h => new LinhaFiltravel(h, ComposicaoDoFiltroDePastas.DoLocal(ChaveLocal, h))).ToArray(),
                visuais));
            // A non-null _cursorLocal marks that more local results remain to be loaded.
            sinais.Add(new SinalDeParcial(
                false,
                _carregandoLocais,
                _cursorLocal is not null,
                false,
                0,
                0));
        }

        foreach (var origem in _ultimosRemotos)
        {
            // An origin without a recorded state is skipped entirely: it gets neither a group nor
            // a signal.
            if (!_ultimosEstados.TryGetValue(origem.ValvotraId, out var estado)) continue;
            // A missing catalog entry becomes an empty array, and its catalog count counts as 0.
            _ultimosDoCatalogo.TryGetValue(origem.ValvotraId, out var catalogo);
            // Results found through ChaveVisual are kept only when the filter admits visual hits.
            // All other results must pass FamiliaDoArquivo.Admite on their title.
            var textoVindo = estado.Resultados.Where(r =>
                string.Equals(r.AchadoEm, ChaveVisual, StringComparison.Ordinal)
                    ? filtroAdmiteVisual
                    : FamiliaDoArquivo.Admite(_filtroDaBusca, r.Titulo))
                .ToArray();
            // The last argument is true only when the origin has finished searching without an
            // error.
            grupos.Add(ComposicaoDoFiltroDePastas.GrupoRemoto(
                origem.ValvotraId.ToString(),
                origem.NomeExibido,
                textoVindo,
                catalogo ?? Array.Empty<AcertoDoCatalogo>(),
                !estado.Buscando && estado.Erro is null));
            // The catalog flag is true once the catalog count reaches
            // BuscaNoCatalogo.LimitePadrao. The result count is sent together with
            // BuscaEntreAparelhos.LimiteDeResultados.
            sinais.Add(new SinalDeParcial(
                estado.Truncado,
                estado.Buscando || estado.VisualPendente || estado.CarregandoMaisVisual,
                estado.VisualHaMais,
                (catalogo?.Count ?? 0) >= BuscaNoCatalogo.LimitePadrao,
                BuscaEntreAparelhos.LimiteDeResultados,
                estado.Resultados.Count));
        }

        var resultado = ComposicaoDoFiltroDePastas.Aplicar(
            grupos,
            _selecaoDasPastas.Escolhidas,
            sinais);
        _ultimoFiltroDePastas = resultado;
        return resultado;
    }
}
