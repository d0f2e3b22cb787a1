using LorsaNex.Conta;
using Valvotra.App.Controls;

namespace Valvotra.App;

/// <summary>
/// A tela da conta, quando não há sessão gravada: entrar com e-mail e senha, ou criar a conta; nos dois casos, se o
/// e-mail ainda não foi confirmado, pede o código que chegou por e-mail. Fecha com OK quando a sessão existe.
/// </summary>
internal sealed class FormConta : Form
{
    private readonly ServicoDeConta _conta;
    private readonly TextBox _email = Campo(), _senha = Campo(), _codigo = Campo();
    private readonly Label _rotuloDoCodigo, _situacao;
    private readonly ValvotraButton _entrar, _criar, _confirmar;
    private FluxoDaConfirmacaoDoEmail? _confirmacao;

    internal FormConta(ServicoDeConta conta)
    {
        _conta = conta;
        Text = "Valvotra — entrar";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(420, 380);
        BackColor = ValvotraTheme.Navy;
        ForeColor = ValvotraTheme.Texto;
        Font = ValvotraTheme.Fonte(10f);
        _senha.UseSystemPasswordChar = true;

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(28, 22, 28, 18), ColumnCount = 1, BackColor = ValvotraTheme.Navy };
        layout.Controls.Add(new Label { Text = "Entre na sua conta Valvotra", AutoSize = true, Font = ValvotraTheme.FonteTitulo(14f), Margin = new Padding(0, 0, 0, 14) });
        layout.Controls.Add(Rotulo("E-mail"));
        layout.Controls.Add(_email);
        layout.Controls.Add(Rotulo("Senha"));
        layout.Controls.Add(_senha);
        _rotuloDoCodigo = Rotulo("Código que chegou por e-mail");
        layout.Controls.Add(_rotuloDoCodigo);
        layout.Controls.Add(_codigo);

        var botoes = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, Margin = new Padding(0, 14, 0, 0), BackColor = ValvotraTheme.Navy };
        _entrar = new ValvotraButton("Entrar", PesoDoBotao.Primario) { Width = 110, Height = 34 };
        _criar = new ValvotraButton("Criar conta", PesoDoBotao.Superficie) { Width = 120, Height = 34 };
        _confirmar = new ValvotraButton("Confirmar", PesoDoBotao.Primario) { Width = 110, Height = 34 };
        botoes.Controls.AddRange(new Control[] { _entrar, _criar, _confirmar });
        layout.Controls.Add(botoes);
        _situacao = new Label { AutoSize = false, Dock = DockStyle.Top, Height = 48, ForeColor = ValvotraTheme.TextoSecundario, Margin = new Padding(0, 10, 0, 0) };
        layout.Controls.Add(_situacao);
        Controls.Add(layout);

        _entrar.Click += async (_, _) => await EntrarAsync();
        _criar.Click += async (_, _) => await CriarAsync();
        _confirmar.Click += async (_, _) => await ConfirmarAsync();
        AcceptButton = _entrar;
        MostrarCodigo(false);
    }

    private static TextBox Campo() => new() { Dock = DockStyle.Top, BorderStyle = BorderStyle.FixedSingle, BackColor = ValvotraTheme.Campo, ForeColor = ValvotraTheme.Texto };

    private static Label Rotulo(string texto) => new() { Text = texto, AutoSize = true, ForeColor = ValvotraTheme.TextoSecundario, Margin = new Padding(0, 8, 0, 2) };

    private void MostrarCodigo(bool sim)
    {
        _rotuloDoCodigo.Visible = _codigo.Visible = _confirmar.Visible = sim;
        AcceptButton = sim ? _confirmar : _entrar;
    }

    private void Ocupado(bool sim, string? texto = null)
    {
        _entrar.Enabled = _criar.Enabled = _confirmar.Enabled = !sim;
        if (texto is not null) _situacao.Text = texto;
    }

    private async Task EntrarAsync()
    {
        var (email, senha) = (_email.Text.Trim(), _senha.Text);
        if (email.Length == 0 || senha.Length == 0) { _situacao.Text = "Preencha o e-mail e a senha."; return; }
        Ocupado(true, "Entrando…");
        try
        {
            var (falha, precisaConfirmar) = await _conta.Entrar(email, senha);
            if (falha is null) { DialogResult = DialogResult.OK; Close(); return; }
            _situacao.Text = falha;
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
        if (email.Length == 0 || senha.Length < FluxoDaConfirmacaoDoEmail.SenhaMinima)
        {
            _situacao.Text = $"Informe o e-mail e uma senha com ao menos {FluxoDaConfirmacaoDoEmail.SenhaMinima} caracteres.";
            return;
        }
        Ocupado(true, "Criando a conta…");
        try
        {
            _confirmacao = _conta.NovaConfirmacao();
            if (await _confirmacao.Cadastrar(email, senha) is { } saida) Mostrar(saida);
        }
        finally { if (!IsDisposed) Ocupado(false); }
    }

    private async Task ConfirmarAsync()
    {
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
            _conta.AdotarSessaoConfirmada(sessao);
            DialogResult = DialogResult.OK;
            Close();
            return;
        }
        _situacao.ForeColor = saida.Erro ? ValvotraTheme.Alerta : ValvotraTheme.TextoSecundario;
        _situacao.Text = saida.Mensagem;
        MostrarCodigo(_confirmacao?.Etapa != EtapaDaConfirmacaoDoEmail.Cadastro);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _confirmacao?.Cancelar();
        base.OnFormClosed(e);
    }
}
