/*
 * Shows the agent's update state in a dialog and lets the user install now, postpone or close,
 * leaving the choice in Desfecho for the caller to read after the form closes. The constructor
 * lays out the controls from the initial payload. Once the form is shown, a one-second timer calls
 * Reler, which asks the agent for fresh state and redraws through Mostrar. Installing asks the
 * agent to prepare an installer, launches it, stops the timer and hands the process to
 * AcompanharSetup until it exits. _preparando keeps refreshes from overwriting the status during
 * that flow.
 */
using System.Globalization;
using LorsaNex;
using LorsaNex.Ipc;
using Valvotra.App.Controls;
using Valvotra.Core.Atualizacao;

namespace Valvotra.App;

/// <summary>
/// Outcomes the caller reads from Desfecho. Each value is set in a different place: the close
/// button, MaisTarde, a successful launch, or a failed installer exit.
/// </summary>
internal enum DesfechoDaAtualizacao
{
    FicouComoSempre,
    Adiou,
    Instalando,
    Fechou,
    Sair,
}

internal sealed class FormAtualizacao : System.Windows.Forms.Form
{
    /// <summary>
    /// AcompanharSetup uses this limit only to warn the user; it keeps waiting for the installer
    /// after it passes.
    /// </summary>
    internal static readonly TimeSpan PrazoParaOSetupComecar = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Called again on every request instead of holding a single client.
    /// </summary>
    private readonly Func<AgentClient> _cliente;
    private readonly Label _corpo, _situacao;
    /// <summary>
    /// A WinForms timer, so ticks and the redraws they trigger run on the UI thread.
    /// </summary>
    private readonly System.Windows.Forms.Timer _acompanhar = new() { Interval = 1000 };
    private readonly ValvotraButton _atualizar, _maisTarde, _fechar;
    /// <summary>
    /// Last payload shown. The close button and the failed-preparation path in AtualizarAgora read
    /// it to decide the outcome and the button state.
    /// </summary>
    private AgentAtualizacaoPayload _ultimo;
    /// <summary>
    /// Refusal text from a failed preparation. Mostrar keeps it in the status line until a download
    /// starts or the installer is ready.
    /// </summary>
    private string? _recusa;
    /// <summary>
    /// True from the moment install is clicked. It is reset only when preparation or launch fails,
    /// so refreshes stay silenced after a successful launch.
    /// </summary>
    private bool _preparando;

    internal DesfechoDaAtualizacao Desfecho { get; private set; } = DesfechoDaAtualizacao.FicouComoSempre;

    internal FormAtualizacao(Func<AgentClient> cliente, AgentAtualizacaoPayload inicial)
    {
        _cliente = cliente;
        _ultimo = inicial;

        Text = TextosDaAtualizacao.Titulo(inicial.Tipo);
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
        AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
        BackColor = ValvotraTheme.Navy;
        ForeColor = ValvotraTheme.Texto;
        Font = ValvotraTheme.Fonte(9.75F);
        ClientSize = new System.Drawing.Size(560, 420);
        Padding = new System.Windows.Forms.Padding(20, 16, 20, 12);

        var titulo = new Label
        {
            Text = TextosDaAtualizacao.Titulo(inicial.Tipo),
            Font = ValvotraTheme.FonteTitulo(13F),
            ForeColor = inicial.Tipo == "obrigatoria" ? ValvotraTheme.Alerta : ValvotraTheme.Texto,
            Dock = System.Windows.Forms.DockStyle.Top,
            AutoSize = false,
            Height = 34,
        };
        _corpo = new Label { Dock = System.Windows.Forms.DockStyle.Fill, AutoSize = false, ForeColor = ValvotraTheme.TextoSecundario };
        _situacao = new Label
        {
            Dock = System.Windows.Forms.DockStyle.Bottom,
            Height = 40,
            AutoSize = false,
            ForeColor = ValvotraTheme.Texto,
        };

        _atualizar = new ValvotraButton("Atualizar agora", PesoDoBotao.Primario) { Dock = System.Windows.Forms.DockStyle.Bottom };
        _maisTarde = new ValvotraButton("Mais tarde", PesoDoBotao.Superficie) { Dock = System.Windows.Forms.DockStyle.Bottom };
        _fechar = new ValvotraButton(TextoDeFechar(inicial), PesoDoBotao.Superficie) { Dock = System.Windows.Forms.DockStyle.Bottom };
        _atualizar.Click += (_, _) => AtualizarAgora();
        _maisTarde.Click += (_, _) => MaisTarde();
        _fechar.Click += (_, _) =>
        {
            // Fechar com o aplicativo bloqueado é sair de verdade.
            Desfecho = _ultimo.AplicativoBloqueado ? DesfechoDaAtualizacao.Sair : DesfechoDaAtualizacao.FicouComoSempre;
            Close();
        };

        // Docking is laid out from the last control added backwards. The title takes the top
        // first. Fechar gets the very bottom, with Mais tarde and Atualizar stacked above it and
        // the status above them. The body, added first, fills whatever space is left.
        Controls.Add(_corpo);
        Controls.Add(_situacao);
        Controls.Add(_atualizar);
        Controls.Add(_maisTarde);
        Controls.Add(_fechar);
        Controls.Add(titulo);

        // The agent request runs off the UI thread; Reler discards the reply if the form is gone
        // by then.
        _acompanhar.Tick += async (_, _) => await Reler();
        // Re-lê enquanto a janela está aberta: a situação precisa aparecer sozinha.
        Shown += (_, _) =>
        {
            Mostrar(_ultimo);
            _acompanhar.Start();
        };
        // Stops further ticks, but a request already in flight can still return; Reler's
        // IsDisposed check covers that case.
        FormClosed += (_, _) => _acompanhar.Stop();
    }

    private static string TextoDeFechar(AgentAtualizacaoPayload p)
        // "Fechar" segue honesto em qualquer situação, mas numa obrigatória o que acontece quando o
        // aplicativo está bloqueado é sair de verdade — então o texto não pode prometer a bandeja.
        => p.Tipo != "obrigatoria" ? "Fechar"
            : p.AplicativoBloqueado ? "Sair do Valvotra" : "Continuar só com o uso local";

    /// <summary>
    /// Rebuilds the body, status line and buttons from one payload, and stores that payload as the
    /// latest state.
    /// </summary>
    private void Mostrar(AgentAtualizacaoPayload p)
    {
        _ultimo = p;

        var texto = new System.Text.StringBuilder();
        texto.AppendLine($"Instalada:    {TextosDaAtualizacao.Versao(LorsaNex.MarcaDaEntrega.Minha.Versao, p.BuildInstalado)}");
        // The available-version line appears only when a build number is present; a missing
        // version string is shown as empty.
        if (p.BuildDisponivel is { } build)
            texto.AppendLine($"Disponível:   {TextosDaAtualizacao.Versao(p.VersaoDisponivel ?? "", build)}");
        texto.AppendLine();

        // Both the mandatory stage and the soon-mandatory stage explain the reason. Only the
        // wording of the consequence differs between them.
        if (p.Tipo is "obrigatoria" or "obrigatoria-em-breve")
        {
            var motivo = TextosDaAtualizacao.Motivo(p.Motivo);
            if (motivo.Length > 0)
                texto.AppendLine($"{motivo}.");

            if (!string.IsNullOrWhiteSpace(p.Mensagem))
                texto.AppendLine(p.Mensagem);

            // O que acontece depende do estágio, e dizê-lo é o ponto da tela.
            texto.AppendLine(p.Tipo == "obrigatoria"
                ? TextosDaAtualizacao.Efeito(p.AplicativoBloqueado)
                : TextosDaAtualizacao.EmBreve(p.ObrigatoriaDesde ?? DateTimeOffset.Now,
                    p.Recurso == "aplicativo"));
            texto.AppendLine();
        }

        if (p.Notas.Count > 0)
        {
            texto.AppendLine("Novidades:");
            foreach (var nota in p.Notas)
                texto.AppendLine($"  • {nota}");
        }

        // The reason installing is blocked is added only when the agent actually supplied one.
        if (!p.PodeInstalar && !string.IsNullOrEmpty(p.PorQueNaoPodeInstalar))
            texto.AppendLine().AppendLine(p.PorQueNaoPodeInstalar);

        _corpo.Text = texto.ToString();

        // A ready installer or a download in progress means an earlier refusal is stale.
        if (p.InstaladorPronto || p.Fase == "baixando")
            _recusa = null;

        _situacao.ForeColor = p.Fase == "erro" || _recusa is not null
            ? ValvotraTheme.Alerta : ValvotraTheme.Texto;
        // Phase takes precedence over readiness. For example, Fase "erro" with InstaladorPronto
        // true shows the error text, not the ready message. With no phase match and no readiness,
        // the line shows any pending refusal, or nothing.
        _situacao.Text = p.Fase switch
        {
            "baixando" => TextosDaAtualizacao.Baixando(p.Baixado, p.Total),
            "consultando" => "Verificando atualizações…",
            "erro" => p.Erro ?? "",
            _ when p.InstaladorPronto => "A nova versão está pronta para instalar.",
            _ => _recusa ?? "",
        };
        // Both conditions are required: permission alone does not enable the button until the
        // installer has been prepared.
        _atualizar.Enabled = p.PodeInstalar && p.InstaladorPronto;
        _maisTarde.Visible = p.PodeAdiar;
        _fechar.Text = TextoDeFechar(p);
    }

    private async Task Reler()
    {
        var resposta = await Task.Run(() => _cliente().Atualizacao("atualizacao-estado"));
        // Skips the redraw if the form closed while waiting, if an install is being prepared, or
        // if the reply carried no payload.
        if (IsDisposed || _preparando || resposta?.Atualizacao is not { } p)
            return;
        Mostrar(p);
    }

    /// <summary>
    /// Acompanha o instalador até ele terminar e mostra o resultado; avisa se ele não termina
    /// dentro do prazo.
    /// </summary>
    private async Task AcompanharSetup(System.Diagnostics.Process setup)
    {
        try
        {
            // Disposes the process handle on every path, including the early return.
            using (setup)
            {
                var saiu = setup.WaitForExitAsync();
                // Races the installer's exit against the one-minute delay. If the delay wins, only
                // the warning is shown, and the await on the exit below still waits for the
                // installer.
                if (await Task.WhenAny(saiu, Task.Delay(PrazoParaOSetupComecar)) != saiu && !IsDisposed)
                {
                    _situacao.ForeColor = ValvotraTheme.Alerta;
                    _situacao.Text =
                        "O instalador ainda não começou. Se o Windows pediu permissão, responda à janela " +
                        "dele; um antivírus também pode tê-lo retido — veja se apareceu algum aviso. Nada " +
                        "foi alterado, e o Valvotra continua funcionando.";
                }

                await saiu;

                // The wait may outlast the dialog, so nothing is touched once the form is
                // disposed.
                if (IsDisposed)
                    return;

                var codigo = setup.ExitCode;
                _situacao.ForeColor = codigo == 0 ? ValvotraTheme.Texto : ValvotraTheme.Alerta;
                _situacao.Text = codigo == 0
                    ? "Instalando a nova versão. O Valvotra vai fechar e abrir de novo sozinho; " +
                      "as transferências em andamento terminam antes."
                    : string.Create(CultureInfo.InvariantCulture,
                        $"A instalação não foi feita (código {codigo}). Nada foi alterado; o registro está na pasta de atualização do Valvotra.");
                // A non-zero exit code re-enables the button so the user can retry. It also
                // replaces the Instalando outcome set at launch.
                _atualizar.Enabled = codigo != 0;
                if (codigo != 0)
                    Desfecho = DesfechoDaAtualizacao.Fechou;
            }
        }
        // Win32 se o processo morrer antes da leitura; Invalid* se a alça deixou de acompanhar os dados,
        // o que o Microsoft Learn documenta para ExitCode e HasExited.
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
        }
    }

    private void MaisTarde()
    {
        // This call runs synchronously on the UI thread. The outcome becomes Adiou even when the
        // agent gives no payload back.
        var resposta = _cliente().Atualizacao("atualizacao-adiar");
        if (resposta?.Atualizacao is { } p)
            _ultimo = p;
        Desfecho = DesfechoDaAtualizacao.Adiou;
        Close();
    }

    private async void AtualizarAgora()
    {
        // Both are set before the first await, so a second click or a timer tick cannot interfere
        // while the agent prepares.
        _atualizar.Enabled = false;
        _preparando = true;
        _situacao.ForeColor = ValvotraTheme.Texto;
        _situacao.Text = "Conferindo o instalador…";

        var resposta = await Task.Run(() => _cliente().Atualizacao("atualizacao-preparar"));
        if (IsDisposed)
            return;
        // Continues only when the agent reported success and returned an installer path.
        if (resposta is not { Ok: true, Atualizacao.Instalador: { } instalador })
        {
            // Chooses the first available message: the transport error, then the agent's refusal,
            // then a generic retry message.
            _recusa = resposta?.Error ?? resposta?.Atualizacao?.Recusa ?? "O Valvotra não respondeu; tente de novo em instantes.";
            _situacao.ForeColor = ValvotraTheme.Alerta;
            _situacao.Text = _recusa;
            // Restores the button from the last known state, not from the failed reply.
            _atualizar.Enabled = _ultimo.PodeInstalar && _ultimo.InstaladorPronto;
            _preparando = false;
            return;
        }

        try
        {
            // Shell execution lets Windows show its elevation prompt. Process.Start may return
            // null, in which case there is no process to follow.
            var setup = System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(instalador, resposta.Atualizacao.Argumentos ?? "") { UseShellExecute = true });
            _situacao.Text =
                "Instalando a nova versão. O Valvotra vai fechar e abrir de novo sozinho; " +
                "as transferências em andamento terminam antes.";
            Desfecho = DesfechoDaAtualizacao.Instalando;
            // Stopped so a late refresh cannot replace the installing message.
            _acompanhar.Stop();
            if (setup is not null)
                await AcompanharSetup(setup);
        }
        // O UAC recusado (1223, cancelado) não é erro de verdade.
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            _situacao.Text = "A atualização foi cancelada. Nada foi alterado.";
            _atualizar.Enabled = true;
            _preparando = false;
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            // Any other launch failure shows the native code and leaves the user free to retry.
            _situacao.ForeColor = ValvotraTheme.Alerta;
            _situacao.Text = string.Create(CultureInfo.InvariantCulture,
                $"Não foi possível iniciar a instalação ({ex.NativeErrorCode}).");
            _atualizar.Enabled = true;
            _preparando = false;
        }
    }
}
