/*
 * Shows the app name, this window's version line and a line about the agent, which starts as a
 * placeholder and is filled in once the dialog is on screen. The constructor only builds the
 * controls. OnShown asks the agent for its state on a worker thread and writes the answer back on
 * the UI thread. When the tutorial link is offered, clicking it sets PediuOTutorial and closes the
 * dialog, so the caller reads that flag after ShowDialog returns.
 */
using LorsaNex;
using LorsaNex.Ipc;
using Valvotra.App.Controls;
using Valvotra.Core.Tutorial;

namespace Valvotra.App;

/// <summary>
/// "Sobre": a versão desta janela (<see cref="MarcaDaEntrega"/>) e a build do agente, perguntada a ele ao abrir. Com
/// <c>oferecerTutorial</c>, o atalho do tutorial fecha a caixa com <see cref="PediuOTutorial"/> ligado; quem abriu
/// inicia o tutorial.
/// </summary>
internal sealed class FormSobre : Form
{
    /// <summary>
    /// The factory is called only in OnShown, so each showing asks whatever client it returns at
    /// that moment.
    /// </summary>
    private readonly Func<AgentClient> _cliente;
    private readonly Label _agente = new() { Dock = DockStyle.Top, Height = 24 };

    internal FormSobre(Func<AgentClient> cliente, bool oferecerTutorial)
    {
        _cliente = cliente;
        Text = "Sobre o Valvotra";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = ValvotraTheme.Navy;
        ForeColor = ValvotraTheme.Texto;
        Font = ValvotraTheme.Fonte(9.75f);
        ClientSize = new Size(420, 190);
        Padding = new Padding(20, 16, 20, 12);

        var nome = new Label { Text = "Valvotra", Font = ValvotraTheme.Fonte(14f, FontStyle.Bold), Dock = DockStyle.Top, Height = 34 };
        var versao = new Label { Text = MarcaDaEntrega.Minha.Linha, ForeColor = ValvotraTheme.TextoSecundario, Dock = DockStyle.Top, Height = 24 };
        _agente.ForeColor = ValvotraTheme.TextoSecundario;
        _agente.Text = "Agente: perguntando…";
        var fechar = new ValvotraButton("Fechar", PesoDoBotao.Superficie) { Dock = DockStyle.Bottom, Height = 32 };
        fechar.Click += (_, _) => Close();
        // Lets Esc close the dialog the same way as the button.
        CancelButton = fechar;

        if (oferecerTutorial)
        {
            var tutorial = new LinkLabel
            {
                Text = AtalhoDoTutorial.Texto,
                LinkColor = ValvotraTheme.Ciano,
                ActiveLinkColor = Color.White,
                Dock = DockStyle.Top,
                Height = 28,
            };
            tutorial.LinkClicked += (_, _) =>
            {
                PediuOTutorial = true;
                Close();
            };
            Controls.Add(tutorial);
        }

        // Top-docked controls added later are docked first, so this Add order stacks them top to
        // bottom as name, version, agent, then the tutorial link; the button stays at the bottom.
        Controls.Add(_agente);
        Controls.Add(versao);
        Controls.Add(nome);
        Controls.Add(fechar);
    }

    /// <summary>A pessoa escolheu rever o tutorial.</summary>
    internal bool PediuOTutorial { get; private set; }

    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // TryState runs off the UI thread so a slow or silent agent does not freeze the dialog;
        // ConfigureAwait(true) brings the label update back to the UI thread.
        var estado = await Task.Run(() => _cliente().TryState()).ConfigureAwait(true);
        // The dialog may have been closed while the agent was still answering.
        if (IsDisposed) return;
        // No state means the agent is not answering. A state without a build reads "respondendo",
        // and a build of 412 reads "Agente: build 412".
        _agente.Text = estado is null
            ? "Agente: não está respondendo agora."
            : "Agente: " + (estado.Build is int build ? "build " + build : "respondendo");
    }
}
