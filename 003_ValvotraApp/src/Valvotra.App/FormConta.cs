/*
 * Runs two flows in one dialog over the same fields: sign-in or sign-up with email confirmation
 * (FluxoDaConfirmacaoDoEmail), and password recovery (FluxoDeRecuperacao). MostrarEtapa and
 * MostrarCodigo set which fields and buttons are visible and which button Enter presses. Each
 * async action disables the buttons through Ocupado while it waits and turns them back on in
 * finally unless the form was disposed. The dialog closes with OK once a session exists, either
 * from a direct sign-in or from a confirmed session it adopts. Closing cancels whichever flow is
 * still open.
 */
using LorsaNex.Conta;
using Valvotra.App.Controls;

namespace Valvotra.App;

/// <summary>
/// A tela da conta, quando não há sessão gravada: entrar com e-mail e senha, ou criar a conta; nos dois casos, se o
/// e-mail ainda não foi confirmado, pede o código que chegou por e-mail. Fecha com OK quando a sessão existe.
/// "Esqueci a senha" troca a tela pelas etapas do FluxoDeRecuperacao (e-mail, código, nova senha) e volta a ela.
/// </summary>
internal sealed class FormConta : Form
{
    private readonly ServicoDeConta _conta;
    /// <summary>
    /// The same fields serve both flows: in recovery _senha holds the new password and _email
    /// becomes read-only after the email step.
    /// </summary>
    private readonly TextBox _email = Campo(), _senha = Campo(), _repetir = Campo(), _codigo = Campo();
    private readonly Label _titulo, _rotuloDaSenha, _rotuloDoRepetir, _rotuloDoCodigo, _situacao;
    private readonly ValvotraButton _entrar, _criar, _confirmar, _enviarCodigo, _reenviar, _salvarSenha, _voltar;
    private readonly LinkLabel _esqueci;
    /// <summary>
    /// Created by sign-in or sign-up, cancelled and cleared when recovery starts, and cancelled on
    /// close.
    /// </summary>
    private FluxoDaConfirmacaoDoEmail? _confirmacao;
    /// <summary>
    /// Non-null only while recovery is on screen; RecuperarAsync compares against it to drop
    /// results that arrive late.
    /// </summary>
    private FluxoDeRecuperacao? _recuperacao;

    internal FormConta(ServicoDeConta conta)
    {
        _conta = conta;
        Text = "Valvotra — entrar";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(420, 400);
        BackColor = ValvotraTheme.Navy;
        ForeColor = ValvotraTheme.Texto;
        Font = ValvotraTheme.Fonte(10f);
        _senha.UseSystemPasswordChar = _repetir.UseSystemPasswordChar = true;

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(28, 22, 28, 18), ColumnCount = 1, BackColor = ValvotraTheme.Navy };
        _titulo = new Label { Text = "Entre na sua conta Valvotra", AutoSize = true, Font = ValvotraTheme.FonteTitulo(14f), Margin = new Padding(0, 0, 0, 14) };
        layout.Controls.Add(_titulo);
        layout.Controls.Add(Rotulo("E-mail"));
        layout.Controls.Add(_email);
        _rotuloDaSenha = Rotulo("Senha");
        layout.Controls.Add(_rotuloDaSenha);
        layout.Controls.Add(_senha);
        _rotuloDoRepetir = Rotulo("Repita a nova senha");
        layout.Controls.Add(_rotuloDoRepetir);
        layout.Controls.Add(_repetir);
        _rotuloDoCodigo = Rotulo("Código que chegou por e-mail");
        layout.Controls.Add(_rotuloDoCodigo);
        layout.Controls.Add(_codigo);

        var botoes = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, Margin = new Padding(0, 14, 0, 0), BackColor = ValvotraTheme.Navy };
        _entrar = new ValvotraButton("Entrar", PesoDoBotao.Primario) { Width = 110, Height = 34 };
        _criar = new ValvotraButton("Criar conta", PesoDoBotao.Superficie) { Width = 120, Height = 34 };
        _confirmar = new ValvotraButton("Confirmar", PesoDoBotao.Primario) { Width = 110, Height = 34 };
        _enviarCodigo = new ValvotraButton("Enviar código", PesoDoBotao.Primario) { Width = 130, Height = 34 };
        _reenviar = new ValvotraButton("Reenviar código", PesoDoBotao.Superficie) { Width = 140, Height = 34 };
        _salvarSenha = new ValvotraButton("Salvar senha", PesoDoBotao.Primario) { Width = 130, Height = 34 };
        _voltar = new ValvotraButton("Voltar", PesoDoBotao.Superficie) { Width = 90, Height = 34 };
        // All buttons share one panel; MostrarEtapa and MostrarCodigo decide which are visible.
        botoes.Controls.AddRange(new Control[] { _entrar, _criar, _confirmar, _enviarCodigo, _reenviar, _salvarSenha, _voltar });
        layout.Controls.Add(botoes);
        _esqueci = new LinkLabel { Text = "Esqueci a senha", AutoSize = true, LinkColor = ValvotraTheme.TextoSecundario, ActiveLinkColor = Color.White, Margin = new Padding(0, 8, 0, 0) };
        layout.Controls.Add(_esqueci);
        _situacao = new Label { AutoSize = false, Dock = DockStyle.Top, Height = 48, ForeColor = ValvotraTheme.TextoSecundario, Margin = new Padding(0, 10, 0, 0) };
        layout.Controls.Add(_situacao);
        Controls.Add(layout);

        _entrar.Click += async (_, _) => await EntrarAsync();
        _criar.Click += async (_, _) => await CriarAsync();
        _confirmar.Click += async (_, _) => await ConfirmarAsync();
        _esqueci.LinkClicked += (_, _) => ComecarRecuperacao();
        _enviarCodigo.Click += async (_, _) => await RecuperarAsync(r => r.PedirCodigo(_email.Text));
        _reenviar.Click += async (_, _) => await RecuperarAsync(r => r.ReenviarCodigo());
        _salvarSenha.Click += async (_, _) => await RecuperarAsync(r => r.SalvarSenha(_senha.Text, _repetir.Text));
        _voltar.Click += (_, _) => VoltarParaEntrar();
        AcceptButton = _entrar;
        // MostrarEtapa(null) returns before touching the code field, so MostrarCodigo(false) must
        // follow to hide it and make Entrar the default button.
        MostrarEtapa(null);
        MostrarCodigo(false);
    }

    private static TextBox Campo() => new() { Dock = DockStyle.Top, BorderStyle = BorderStyle.FixedSingle, BackColor = ValvotraTheme.Campo, ForeColor = ValvotraTheme.Texto };

    private static Label Rotulo(string texto) => new() { Text = texto, AutoSize = true, ForeColor = ValvotraTheme.TextoSecundario, Margin = new Padding(0, 8, 0, 2) };

    private void MostrarCodigo(bool sim)
    {
        _rotuloDoCodigo.Visible = _codigo.Visible = _confirmar.Visible = sim;
        AcceptButton = sim ? _confirmar : _entrar;
    }

    // Sem recuperação (null), a tela de entrar; com ela, só o que a etapa do fluxo pede.
    private void MostrarEtapa(EtapaDaRecuperacao? etapa)
    {
        var entrar = etapa is null;
        _titulo.Text = entrar ? "Entre na sua conta Valvotra" : "Recuperar a senha";
        _rotuloDaSenha.Text = entrar ? "Senha" : "Nova senha";
        _rotuloDaSenha.Visible = _senha.Visible = entrar || etapa == EtapaDaRecuperacao.NovaSenha;
        _rotuloDoRepetir.Visible = _repetir.Visible = etapa == EtapaDaRecuperacao.NovaSenha;
        // The email is locked in the code and new-password steps so it cannot change mid-recovery.
        _email.ReadOnly = etapa is EtapaDaRecuperacao.Codigo or EtapaDaRecuperacao.NovaSenha;
        _entrar.Visible = _criar.Visible = _esqueci.Visible = entrar;
        _enviarCodigo.Visible = etapa == EtapaDaRecuperacao.Email;
        _reenviar.Visible = etapa == EtapaDaRecuperacao.Codigo;
        _salvarSenha.Visible = etapa == EtapaDaRecuperacao.NovaSenha;
        _voltar.Visible = !entrar;
        // On the sign-in screen, the code field and default button are left to MostrarCodigo.
        if (entrar) return;
        // Confirmar is shared: in the Codigo step it is clicked through ConfirmarAsync, which
        // sends the code to the recovery.
        _rotuloDoCodigo.Visible = _codigo.Visible = _confirmar.Visible = etapa == EtapaDaRecuperacao.Codigo;
        AcceptButton = etapa switch
        {
            EtapaDaRecuperacao.Codigo => _confirmar,
            EtapaDaRecuperacao.NovaSenha => _salvarSenha,
            _ => _enviarCodigo,
        };
    }

    private void Ocupado(bool sim, string? texto = null)
    {
        // _voltar is not disabled, so Voltar stays clickable during a recovery request;
        // RecuperarAsync then drops the stale result.
        _entrar.Enabled = _criar.Enabled = _confirmar.Enabled = _enviarCodigo.Enabled = _reenviar.Enabled = _salvarSenha.Enabled = _esqueci.Enabled = !sim;
        // A null text leaves the status line as it is; RecuperarAsync passes "" to clear it.
        if (texto is not null) _situacao.Text = texto;
    }

    private async Task EntrarAsync()
    {
        // The email is trimmed but the password is used exactly as typed.
        var (email, senha) = (_email.Text.Trim(), _senha.Text);
        if (email.Length == 0 || senha.Length == 0) { _situacao.Text = "Preencha o e-mail e a senha."; return; }
        Ocupado(true, "Entrando…");
        try
        {
            var (falha, precisaConfirmar) = await _conta.Entrar(email, senha);
            // A null failure means signed in: the dialog closes with OK.
            if (falha is null) { DialogResult = DialogResult.OK; Close(); return; }
            _situacao.Text = falha;
            // When the account still needs confirmation, a confirmation flow starts and its first
            // output is shown, which can reveal the code field.
            if (precisaConfirmar)
            {
                _confirmacao = _conta.NovaConfirmacao();
                Mostrar(_confirmacao.AguardarConfirmacao(email, senha));
            }
        }
        finally { if (!IsDisposed) Ocupado(false); }
    }

    private async Task CriarAsync()
    {
        var (email, senha) = (_email.Text.Trim(), _senha.Text);
        // The minimum length applies only to creating an account, not to signing in.
        if (email.Length == 0 || senha.Length < FluxoDaConfirmacaoDoEmail.SenhaMinima)
        {
            _situacao.Text = $"Informe o e-mail e uma senha com ao menos {FluxoDaConfirmacaoDoEmail.SenhaMinima} caracteres.";
            return;
        }
        Ocupado(true, "Criando a conta…");
        try
        {
            _confirmacao = _conta.NovaConfirmacao();
            // A null output leaves the screen as it is.
            if (await _confirmacao.Cadastrar(email, senha) is { } saida) Mostrar(saida);
        }
        finally { if (!IsDisposed) Ocupado(false); }
    }

    private async Task ConfirmarAsync()
    {
        // While recovering, the code is sent to the recovery flow as typed, while the confirmation
        // path trims it.
        if (_recuperacao is not null) { await RecuperarAsync(r => r.ConfirmarCodigo(_codigo.Text)); return; }
        if (_confirmacao is null) return;
        Ocupado(true, "Confirmando…");
        try
        {
            if (await _confirmacao.Confirmar(_codigo.Text.Trim()) is { } saida) Mostrar(saida);
        }
        finally { if (!IsDisposed) Ocupado(false); }
    }

    // A saída do fluxo: com sessão, a conta está pronta; sem ela, a mensagem e (se for o caso) o campo do código.
    private void Mostrar(SaidaDaConfirmacaoDoEmail saida)
    {
        if (saida.Sessao is { } sessao)
        {
            // The session is adopted by the account service before the dialog closes with OK.
            _conta.AdotarSessaoConfirmada(sessao);
            DialogResult = DialogResult.OK;
            Close();
            return;
        }
        _situacao.ForeColor = saida.Erro ? ValvotraTheme.Alerta : ValvotraTheme.TextoSecundario;
        _situacao.Text = saida.Mensagem;
        // The code field shows unless the flow is still at the Cadastro step; with _confirmacao
        // null the test is true and it shows.
        MostrarCodigo(_confirmacao?.Etapa != EtapaDaConfirmacaoDoEmail.Cadastro);
    }

    private void ComecarRecuperacao()
    {
        // Any confirmation under way is cancelled before the recovery takes over the fields.
        _confirmacao?.Cancelar();
        _confirmacao = null;
        _recuperacao = _conta.NovaRecuperacao();
        // Clears the sign-in password so it is not carried over as the new password.
        _senha.Text = _repetir.Text = _codigo.Text = string.Empty;
        _situacao.ForeColor = ValvotraTheme.TextoSecundario;
        _situacao.Text = string.Empty;
        MostrarEtapa(EtapaDaRecuperacao.Email);
    }

    private void VoltarParaEntrar()
    {
        _ = _recuperacao?.Cancelar();
        _recuperacao = null;
        _senha.Text = _repetir.Text = _codigo.Text = string.Empty;
        _situacao.Text = string.Empty;
        MostrarEtapa(null);
        MostrarCodigo(false);
    }

    private async Task RecuperarAsync(Func<FluxoDeRecuperacao, Task<SaidaDaRecuperacao>> etapa)
    {
        if (_recuperacao is not { } recuperacao) return;
        Ocupado(true, string.Empty);
        try
        {
            // The output is shown only if this is still the current recovery: after Voltar or a
            // new start it is dropped.
            if (await etapa(recuperacao) is { } saida && recuperacao == _recuperacao) Mostrar(saida);
        }
        finally { if (!IsDisposed) Ocupado(false); }
    }

    // A saída da recuperação: a mensagem do fluxo e a etapa que ele pede; concluída, volta a entrar com a nova senha.
    private void Mostrar(SaidaDaRecuperacao saida)
    {
        // On completion the form returns to sign-in; the lines after this still write the flow's
        // final message, because VoltarParaEntrar clears the status line first.
        if (saida.Etapa == EtapaDaRecuperacao.Concluida)
        {
            VoltarParaEntrar();
        }
        else
        {
            // Going back to the Codigo step clears both password fields.
            if (saida.Etapa == EtapaDaRecuperacao.Codigo) _senha.Text = _repetir.Text = string.Empty;
            MostrarEtapa(saida.Etapa);
        }
        _situacao.ForeColor = saida.Erro ? ValvotraTheme.Alerta : ValvotraTheme.TextoSecundario;
        _situacao.Text = saida.Mensagem;
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Both flows are cancelled on close, whichever one is open.
        _ = _recuperacao?.Cancelar();
        _confirmacao?.Cancelar();
        base.OnFormClosed(e);
    }
}
