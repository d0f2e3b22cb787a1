using System.ComponentModel;
using System.Diagnostics;
using LorsaNex.Conta;
using LorsaNex.Index;
using LorsaNex.Ipc;
using Valvotra.App.Controls;
using Valvotra.App.Visual;
using Valvotra.Core.Apresentacao;
using Valvotra.Core.Visual;

namespace Valvotra.App;

internal sealed partial class MainForm
{
    private void AcionarSelecionado(string origem)
    {
        if (ChaveDoSelecionado() is not { } chave) return;
        Acionador.Acionar(chave.Texto, chave.ValvotraId, origem,
            () => Baixar(chave, autorizarNuvem: false),
            () => AbrirRecebido(abrirPasta: false),
            () => ShowStatus("Este arquivo já está baixando."));
    }

    private void AoPassarPelosResultados(object? sender, MouseEventArgs e)
    {
        // A linha abaixo do cursor, e não só a que está selecionada: a dica e a descrição
        // acessível da lista acompanham o cartão sob o mouse.
        int indice = _results.IndexFromPoint(e.Location);
        // IndexFromPoint returns a negative value when the cursor is over no item, so only an
        // in-range index is looked up.
        DownloadNaJanela? alvo = indice >= 0 && indice < _results.Items.Count
            ? EstadoDaLinha(_results.Items[indice]) : null;
        // An explicit Recado always wins. Without one, the signal explanation is used only while
        // the download is running or after it has finished. Any other case gives an empty string,
        // which clears the tooltip.
        string? recado = alvo?.Recado
            ?? (alvo is { EmAndamento: true } || alvo?.Concluido == true ? alvo.ExplicacaoDoSinal : string.Empty);
        // MouseMove fires on every pixel of movement, so the tooltip and the accessible
        // description are only rewritten when the text actually changes.
        if (string.Equals(recado, _dicaPintada, StringComparison.Ordinal))
            return;
        _dicaPintada = recado;
        _dicaDoCartao.SetToolTip(_results, recado);
        _results.AccessibleDescription = recado;
    }

    // ── Ícones de ação no cartão do resultado ────────────────────────────────────────────────
    private bool AcaoSobOCursor(int indice, Point onde)
    {
        object linha = _results.Items[indice];
        if (EstadoDaLinha(linha) is not { } estado)
        {
            return false;
        }
        var (area, _, icone) = FaixaDeDownload(AreaDoItem(linha, _results.GetItemRectangle(indice)));
        if (AcoesDoCartao.Sob(area, icone, estado, onde) is not { } acao)
        {
            return false;
        }
        switch (acao)
        {
            case AcaoDoCartao.Cancelar:
                // Without a TransferId there is nothing to cancel, but the click still counts as
                // handled.
                if (estado.TransferId is { Length: > 0 } id)
                {
                    AnotarCancelamentoDeDownload(id, "botao-do-cartao");
                    // The cancellation is noted on the UI thread first. The service call then runs
                    // in the background so the click does not wait for it.
                    _ = Task.Run(() => _service.CancelarDownload(id, "botao-do-cartao"));
                }
                return true;
            case AcaoDoCartao.Abrir:
                AbrirCaminho(estado.CaminhoFinal, abrirPasta: false);
                return true;
            // Any action other than Cancel and Open saves a copy.
            default:
                SalvarCopia(estado);
                return true;
        }
    }

    private void SalvarCopiaDoSelecionado()
    {
        if (ChaveDoSelecionado() is not { } chave
            || !_downloads.TryGetValue(chave.Texto, out var estado))
            return;
        SalvarCopia(estado);
    }

    /// <summary>
    /// Salva uma cópia do arquivo recebido num lugar escolhido pelo usuário. Se a exportação
    /// explicar um problema, ele aparece no rodapé e numa caixa de aviso.
    /// </summary>
    private void SalvarCopia(DownloadNaJanela estado)
    {
        // The callback returns the chosen path, or null when the user cancels the dialog.
        var erro = ExportacaoDaCopia.Explicar(ExportacaoDaCopia.Exportar(estado.CaminhoFinal, sugerido =>
        {
            using var dialogo = new SaveFileDialog
            {
                FileName = sugerido,
                OverwritePrompt = true,
                Title = "Salvar cópia de " + sugerido,
                Filter = FiltroDe(sugerido),
            };
            return dialogo.ShowDialog(this) == DialogResult.OK ? dialogo.FileName : null;
        }));
        // Null means there is no problem to show, so the footer and the warning box stay as they
        // are.
        if (erro is null)
        {
            return;
        }
        ShowStatus(erro);
        MessageBox.Show(this, erro, "Valvotra", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    /// <summary>
    /// O Filter do SaveFileDialog, que o Windows pede assim: nome + "|" + mascara,
    /// junto ao próprio tipo e a opção-coringa de *.*.
    /// </summary>
    private static string FiltroDe(string nome)
    {
        string extensao = Path.GetExtension(nome);
        return extensao.Length > 1
            ? $"Arquivo {extensao.TrimStart('.').ToUpperInvariant()} (*{extensao})|*{extensao}"
              + "|Todos os arquivos (*.*)|*.*"
            : "Todos os arquivos (*.*)|*.*";
    }

    private void DispararBuscaVisual(string consulta, bool buscaAqui, int remotos)
    {
        (_visual ??= CriarControladorVisual()).Disparar(consulta, buscaAqui, remotos);
    }

    /// <summary>
    /// Só a miniatura de <paramref name="rowKey"/> chegou: repinta o cartão dela para a imagem
    /// aparecer, sem esperar a lista ser remontada.
    /// </summary>
    private void RepintarLinhaVisual(string rowKey)
    {
        if (IsDisposed || Disposing) return;
        // There is no break: every row with this key is repainted, not just the first one.
        for (int i = 0; i < _results.Items.Count; i++)
        {
            string? chave = _results.Items[i] switch
            {
                ResultadoVisual v => v.RowKey,
                SearchHit h => h.RowKey,
                _ => null,
            };
            if (string.Equals(chave, rowKey, StringComparison.Ordinal))
            {
                if (_manterRolagem)
                {
                    string linhaDoDiario = $"MINIATURA b{BuildDaJanela} linha {i} · topo {_results.TopIndex} · seleção {_results.SelectedIndex}";
                    // The diary is written off the UI thread. The text is built beforehand so it
                    // captures the scroll position at the moment of the repaint.
                    _ = Task.Run(() => DiarioDaJanela.Escrever(linhaDoDiario));
                }
                _results.RepintarItem(_results.GetItemRectangle(i));
            }
        }
    }

    private ControladorVisualDaJanela CriarControladorVisual()
    {
        ControladorVisualDaJanela visual = new(this, () => new AgentClient())
        {
            AoMudar = RemontarUltimaBusca,
            AoMiniatura = RepintarLinhaVisual,
            RaizDaPasta = id => _service.Folders().FirstOrDefault(
                f => string.Equals(f.Id, id, StringComparison.Ordinal)) is { } pasta ? pasta.AbsolutePath : null,
        };
        // The state refresh is started without being awaited. The controller is returned straight
        // away.
        visual.AtualizarEstadoAsync();
        return visual;
    }

    // ── Convite da Inteligência Visual na janela principal ───────────────────────────────────

    private void IniciarConviteDaBuscaVisual()
    {
        if (IsDisposed || Disposing || !_janelaPronta) return;
        RetomarModelosSeInterrompidos();
        // Thanks to ??=, repeated calls reuse the same token source and coordinator. Only Iniciar
        // runs each time.
        _cancelarConvite ??= new CancellationTokenSource();
        _convite ??= new CoordenadorDaApresentacao(
            ConsultarApresentacao,
            acao => { Interlocked.Increment(ref _conviteNaFila); NaJanelaDaApresentacao(() => { try { acao(); } finally { Interlocked.Decrement(ref _conviteNaFila); } }); },
            () => !IsDisposed && !Disposing && IsHandleCreated && _janelaPronta,
            ExibirConviteDaBuscaVisual,
            _apresentacao);
        _ = _convite.Iniciar(_cancelarConvite.Token);
    }

    /// <summary>Uma chamada do agente informa apresentação, ativação e estado dos modelos.</summary>
    private static RetratoDaApresentacao? ConsultarApresentacao()
    {
        AgentVisualEstadoPayload? estado = new AgentClient().VisualEstado();
        return estado is null ? null : new RetratoDaApresentacao(
            (RespostaDaApresentacao)estado.Apresentacao, estado.Ativado, estado.ModelosProntos,
            ApresentacaoDaBuscaVisual.EstaInstalando(estado.Estado), estado.HouveUsoAnterior);
    }

    private void NaJanelaDaApresentacao(Action acao)
    {
        try
        {
            if (IsDisposed || Disposing || !IsHandleCreated)
                return;
            if (InvokeRequired)
                BeginInvoke(acao);
            else
                acao();
        }
        catch (Exception erro) when (erro is ObjectDisposedException or InvalidOperationException)
        {
            return; // janela fechada no meio desta conversa
        }
    }

    private void ExibirConviteDaBuscaVisual()
    {
        if (IsDisposed || Disposing) return;
        if (_assistente is not null || _tour is not null)
        {
            // O assistente ou o tutorial está na frente: o convite fica adiado para depois.
            _conviteAdiado = true;
            DiarioDaJanela.Escrever("CONVITE da Inteligência Visual adiado: assistente ou tutorial na frente");
            return;
        }
        MostrarConviteDaBuscaVisual();
    }

    /// <summary>
    /// Uma vez por execução: ativa o que ficou adiado em rede limitada ou continua o download
    /// dos modelos que foi interrompido.
    /// </summary>
    private void RetomarModelosSeInterrompidos()
    {
        // Exchange lets only the first call per run start the retry loop. Every later call returns
        // right away.
        if (Interlocked.Exchange(ref _retomadaDosModelos, 1) != 0) return;
        _ = Task.Run(async () =>
        {
            // O agente pode ainda não estar respondendo: tenta algumas vezes antes de desistir.
            for (int tentativa = 0; tentativa < 8; tentativa++)
            {
                AgentVisualEstadoPayload? estado = new AgentClient().VisualEstado();
                if (estado is not null)
                {
                    CustoDaRede rede = CustoDaRedeDoWindows.Agora();
                    // Because of the else-if, at most one of the two actions runs. Activating what
                    // was deferred takes priority over resuming the download.
                    if (ApresentacaoDaBuscaVisual.DeveAtivarAdiado((RespostaDaApresentacao)estado.Apresentacao,
                                                                   estado.Ativado, estado.Estado,
                                                                   rede))
                    {
                        DiarioDaJanela.Escrever("Inteligência Visual: ativando o que foi adiado em rede limitada");
                        // The acceptance is recorded with the agent before activation is
                        // requested, in the same order as Responder.
                        new AgentClient().VisualApresentacao(RespostaDaApresentacao.Aceitou);
                        new AgentClient().VisualAtivar();
                    }
                    else if (ApresentacaoDaBuscaVisual.DeveRetomarDownload(
                                 estado.Ativado, estado.ModelosProntos, estado.Estado, rede))
                    {
                        DiarioDaJanela.Escrever("Inteligência Visual: continuando o download dos modelos");
                        new AgentClient().VisualAtivar();
                    }
                    return;
                }
                await Task.Delay(CoordenadorDaApresentacao.EsperaPadrao).ConfigureAwait(false);
            }
        });
    }

    private void MostrarConviteDaBuscaVisual()
    {
        if (IsDisposed || Disposing) return;
        // On a free network no dialog is shown. The saved value returned by Aceitar decides
        // whether the agent is told anything.
        if (ApresentacaoDaBuscaVisual.AtivaSemPerguntar(CustoDaRedeDoWindows.Agora()))
        {
            // Sem custo de rede a Inteligência Visual é ativada sem perguntar; o valor salvo decide.
            if (_apresentacao.Aceitar())
            {
                DiarioDaJanela.Escrever("Inteligência Visual: ativada por padrão na instalação nova");
                Responder(RespostaDaApresentacao.Aceitou, ativar: true);
            }
            return;
        }
        DialogResult resposta;
        using (var dialogo = new FormApresentacaoVisual())
            resposta = dialogo.ShowDialog(this);
        if (resposta == DialogResult.OK)
        {
            // If Aceitar refuses, neither the agent nor the settings window is triggered.
            if (!_apresentacao.Aceitar())
                return;
            Responder(RespostaDaApresentacao.Aceitou, ativar: true);
            // O convite prometeu a tela de configurações: ela abre já na busca visual.
            OnConfiguracoesClick(this, EventArgs.Empty);
        }
        else if (_apresentacao.Recusar())
            Responder(RespostaDaApresentacao.Adiou, ativar: false);
    }

    private static void Responder(RespostaDaApresentacao resposta, bool ativar)
    {
        // The agent calls run off the UI thread so the window does not block. Presentation is
        // recorded before activation.
        _ = Task.Run(() =>
        {
            new AgentClient().VisualApresentacao(resposta);
            if (ativar)
                new AgentClient().VisualAtivar();
        });
    }

    private void OnConfiguracoesClick(object? sender, EventArgs e)
        => AbrirConfiguracoes(focarNoVisual: true);

    /// <summary>
    /// Só uma janela de configurações por vez: a que está aberta fica na variável de instância
    /// e qualquer nova abertura reaproveita essa.
    /// </summary>
    private void AbrirConfiguracoes(bool focarNoVisual)
    {
        if (_janelaDeConfiguracoes is { IsDisposed: false } viva)
        {
            viva.Activate();
            if (focarNoVisual)
                viva.FocarNaBuscaVisual();
            return;
        }
        // ShowDialog still pumps messages, so the invite can call this method again while the
        // window is open. The stored reference is what sends that second call to the branch above.
        using var dialogo = new FormConfiguracoes(() => new AgentClient());
        _janelaDeConfiguracoes = dialogo;
        if (focarNoVisual)
            dialogo.Shown += (_, _) => dialogo.FocarNaBuscaVisual();
        dialogo.AoMudarMostrarMiniaturas += AplicarMostrarMiniaturas;
        try
        {
            dialogo.ShowDialog(this);
        }
        finally
        {
            // The reference is cleared even if ShowDialog throws, so the next call creates a new
            // window instead of activating a disposed one.
            _janelaDeConfiguracoes = null;
        }
        (_visual ??= CriarControladorVisual()).AtualizarEstadoAsync();
    }

    private Guid? AparelhoDoExplorar()
    {
        // Exploring needs exactly one marked device, and it cannot be this one. Any other
        // selection gives null.
        if (_selecionados.Count == 1)
        {
            Guid unico = _selecionados.First();
            if (unico != _conta?.ValvotraId)
                return unico;
        }
        return null;
    }

    /// <summary>
    /// Os aparelhos marcados na lista de aparelhos, sem este, na ordem de exibição.
    /// </summary>
    private List<AparelhoRegistrado> AparelhosMarcadosRemotos()
    {
        Guid? meu = _conta?.ValvotraId;
        // The order comes from the device list, not from _selecionados.
        return _aparelhos.Items.OfType<AparelhoRegistrado>()
            .Where(a => _selecionados.Contains(a.ValvotraId) && a.ValvotraId != meu).ToList();
    }

    private void OnResultDoubleClick(object? sender, EventArgs e)
    {
        // Duplo clique num cartão remoto aciona o resultado (baixar ou abrir o recebido).
        var chave = ChaveDoSelecionado();
        // A remote card takes precedence over local hits and thumbnails.
        if (chave is not null)
        {
            AcionarSelecionado("clique");
            return;
        }
        // Miniaturas: a foto abre como qualquer arquivo local, se ainda estiver no lugar.
        if (_results.SelectedItem is ResultadoVisual visual)
        {
            if (visual.CaminhoAbsoluto is not { } caminho
                || !AberturaSegura.EstaAcessivel(caminho) || !File.Exists(caminho))
            {
                AvisarQueNaoAbriu("Esta foto não está mais onde estava. Ela pode ter sido movida, renomeada ou apagada desde a última indexação.");
                return;
            }
            AbrirCaminhoLocal(caminho);
            return;
        }
        if (_results.SelectedItem is not SearchHit hit)
        {
            return;
        }

        if (!AberturaSegura.EstaAcessivel(hit.AbsolutePath))
        {
            AvisarQueNaoAbriu(
                "Este arquivo não está disponível no momento. Verifique se o dispositivo ou armazenamento onde ele está conectado está disponível.");
            return;
        }
        AbrirCaminhoLocal(hit.AbsolutePath);
    }

    /// <summary>
    /// Abre o arquivo pelo shell do Windows; a falta de um programa associado ao tipo ou um
    /// local indisponível viram um aviso em vez de uma exceção.
    /// </summary>
    private void AbrirCaminhoLocal(string caminho)
    {
        try
        {
            // The returned handle is disposed right away. Nothing waits for the opened program.
            using var janela = AberturaPeloSistema.Abrir(caminho);
        }
        catch (Win32Exception erro)
        {
            AvisarQueNaoAbriu(erro.NativeErrorCode == 1155 // nenhum aplicativo associado a este tipo
                ? "Não há um programa associado a este tipo de arquivo no Windows. O arquivo continua no lugar — escolha um programa para abri-lo pelo Explorador."
                : "Este arquivo não está disponível no momento. Verifique se o dispositivo ou armazenamento onde ele está conectado está disponível.");
        }
        catch (Exception erro) when (erro is IOException or UnauthorizedAccessException)
        {
            AvisarQueNaoAbriu(
                "Este arquivo não está disponível no momento. Verifique se o dispositivo ou armazenamento onde ele está conectado está disponível.");
        }
    }

    /// <summary>
    /// O alvo da ação: o alvo do menu quando há um; senão a linha selecionada da lista.
    /// </summary>
    private ChaveDoItem? ChaveDoSelecionado()
    {
        // A menu target overrides the selection even when it is local, in which case this returns
        // null although a remote row may be selected.
        if (_alvoDaAcao is { } alvo) return alvo.Remoto;
        int destacado = _results.SelectedIndex;
        return destacado >= 0 && destacado < _results.Items.Count ? ChaveDaLinha(_results.Items[destacado]) : null;
    }

    private ChaveDoItem? ChaveDaLinha(object? linha) => _mapa.Chave(linha);

    /// <summary>
    /// O estado do download do cartão, pela chave do mapa.
    /// </summary>
    private DownloadNaJanela? EstadoDaLinha(object? linha)
        => ChaveDaLinha(linha) is { } chave && _downloads.TryGetValue(chave.Texto, out var estado)
            ? estado : null;

    /// <summary>
    /// Roda a ação no alvo do menu aberto em vez de na seleção.
    /// </summary>
    private void NoAlvoDoMenu(Action acao)
    {
        if (_alvoDoMenuAberto is null) return;
        _alvoDaAcao = _alvoDoMenuAberto;
        // The finally clears the target so later double clicks and shortcuts go back to acting on
        // the selection.
        try { acao(); } finally { _alvoDaAcao = null; }
    }

    /// <summary>
    /// O alvo do menu de uma linha: remoto pela chave do mapa, ou arquivo local.
    /// null para uma linha que não se sabe nomear.
    /// </summary>
    private AlvoDoMenu? AlvoDaLinha(object? linha)
    {
        if (ChaveDaLinha(linha) is { } chave)
            return new AlvoDoMenu("remoto:" + chave.Texto, chave, null, chave.Titulo);
        return linha switch
        {
            SearchHit local => new AlvoDoMenu("local:" + local.RowKey, null, local.AbsolutePath, local.Title),
            ResultadoVisual visual =>
                new AlvoDoMenu("local:" + visual.RowKey, null, visual.CaminhoAbsoluto, visual.Titulo),
            _ => null,
        };
    }

    /// <summary>
    /// Confere se o arquivo local ainda está acessível; se não, avisa o usuário.
    /// </summary>
    private bool ArquivoLocalDisponivel(string caminho)
    {
        if (AberturaSegura.EstaAcessivel(caminho) && File.Exists(caminho))
        {
            return true;
        }

        AvisarQueNaoAbriu(
            "Este arquivo não está mais onde estava. Ele pode ter sido movido, renomeado ou apagado, ou o local pode estar indisponível.");
        return false;
    }

    private void OnMenuDoResultadoAbrindo(object? sender, CancelEventArgs e)
    {
        // O alvo vem do clique direito mais recente; sem ele, da linha selecionada (teclado).
        AlvoDoMenu? alvoDaLinha = (_cliqueDireito is { } clique) ? clique.Alvo
            : (_results.SelectedIndex >= 0 ? AlvoDaLinha(_results.SelectedItem) : null);
        _cliqueDireito = null;
        _alvoDoMenuAberto = alvoDaLinha;
        // Do caminho ou do título.
        string achavel = _alvoDoMenuAberto?.CaminhoLocal ?? _alvoDoMenuAberto?.Titulo ?? string.Empty;
        OfertaDoMenu oferta = RegrasDoMenuDoResultado.Oferta(_alvoDoMenuAberto, FormatoImprimivel(achavel));
        if (!oferta.Abre)
        {
            e.Cancel = true;
            return;
        }

        // Past this point the target is treated as non-null, which relies on Oferta never opening
        // the menu for a null target.
        if (_alvoDoMenuAberto.Remoto is not { } chave)
        {
            // A local file offers only Send and Print. Every other item is hidden rather than
            // disabled.
            foreach (ToolStripItem item in _menuDoResultado.Items)
                item.Available = item == _enviarItem || item == _imprimirItem;
            _enviarItem.Enabled = oferta.EnviarHabilitado;
            ApareceEHabilita(_imprimirItem, oferta.ImprimirAparece);
            return;
        }

        // Baixar/Cancelar/Abrir pelo mesmo estado que o cartão desenhou: durante o download a
        // ação é Cancelar; concluído e ainda no disco, Abrir.
        foreach (ToolStripItem item in _menuDoResultado.Items)
            item.Available = true;
        _enviarItem.Enabled = oferta.EnviarHabilitado;
        ApareceEHabilita(_imprimirItem, oferta.ImprimirAparece);
        _downloads.TryGetValue(chave.Texto, out var estado);
        bool emAndamento = estado?.EmAndamento == true;
        // Save and Show follow Open: all three need a completed download whose file can still be
        // opened.
        bool prontoNoDisco = estado?.Concluido == true
            && AberturaDoRecebido.PodeAbrir(estado.CaminhoFinal);
        // Download and Cancel are mutually exclusive, based on whether the transfer is running.
        _baixarItem.Enabled = !emAndamento;
        _cancelarItem.Enabled = emAndamento;
        _abrirItem.Enabled = prontoNoDisco;
        _salvarItem.Enabled = prontoNoDisco;
        _mostrarItem.Enabled = prontoNoDisco;
    }

    private static void ApareceEHabilita(ToolStripItem item, bool pode)
    {
        item.Available = pode;
        item.Enabled = pode;
    }

    internal static bool FormatoImprimivel(string? nomeOuCaminho)
    {
        // A null name becomes an empty extension, and lowercasing makes ".PDF" match as well.
        string extensao = Path.GetExtension(nomeOuCaminho ?? "").ToLowerInvariant();
        return extensao is ".pdf" or ".jpg" or ".jpeg" or ".png";
    }

    private void ImprimirSelecionado()
    {
        FormImprimir.Alvo alvo;
        // A local path, whether from the menu target or the selection, takes precedence over a
        // remote key.
        if (CaminhoLocalDoSelecionado() is { } caminho)
        {
            if (!ArquivoLocalDisponivel(caminho))
            {
                return;
            }

            alvo = new FormImprimir.Alvo(Path.GetFileName(caminho), caminho, null, null, 0);
        }
        else if (ChaveDoSelecionado() is { } chave)
        {
            // O que já está no disco imprime daqui; senão o pedido vai ao aparelho remoto.
            if (_downloads.TryGetValue(chave.Texto, out var baixado)
                && baixado.Concluido
                && File.Exists(baixado.CaminhoFinal))
            {
                alvo = new FormImprimir.Alvo(chave.Titulo, baixado.CaminhoFinal, null, null, 0);
            }
            else
            {
                alvo = new FormImprimir.Alvo(chave.Titulo, null, chave.ValvotraId, chave.Identidade, 0);
            }
        }
        else
        {
            return;
        }

        using var imprimir = new FormImprimir(_service, alvo);
        imprimir.ShowDialog(this);
    }

    private string? CaminhoLocalDoSelecionado()
        => _alvoDaAcao is { } alvo ? alvo.CaminhoLocal : _results.SelectedItem switch
        {
            SearchHit h => h.AbsolutePath,
            ResultadoVisual v => v.CaminhoAbsoluto,
            _ => null,
        };

    private void EnviarSelecionadoParaAparelhos()
    {
        string? local = CaminhoLocalDoSelecionado();
        if (local is not null)
        {
            if (!ArquivoLocalDisponivel(local))
            {
                return;
            }

            // Local files skip download entirely. The file's name is used as the title.
            using var fluxo = new FormEnviarParaAparelhos(
                _service,
                Path.GetFileName(local),
                new EntregaDoItem { local = local }.JaLocal);
            fluxo.ShowDialog(this);
            return;
        }

        if (ChaveDoSelecionado() is not { } chave) return;

        // Já tenho baixado aqui? manda o arquivo de uma vez, sem baixar de novo.
        if (_downloads.TryGetValue(chave.Texto, out var estado)
            && estado.Concluido
            && AberturaDoRecebido.PodeAbrir(estado.CaminhoFinal)
            && estado.CaminhoFinal is { } jaTenho)
        {
            using var fluxoBaixado = new FormEnviarParaAparelhos(
                _service,
                chave.Titulo,
                new EntregaDoItem { jaTenho = jaTenho }.JaRecebido);
            fluxoBaixado.ShowDialog(this);
            return;
        }

        using var fluxoRemoto = new FormEnviarParaAparelhos(
            _service,
            chave.Titulo,
            new EntregaDoItem { form = this, chave = chave }.TrazerDoAparelho);
        fluxoRemoto.ShowDialog(this);
    }
}
