/*
 * Shows the account's plan and subscription in a dialog. Each load first asks the account service
 * for an optional test-environment account. It then either draws a sign-in form for that
 * environment, or queries the plan from the server while asking the local agent for a remote-use
 * decision in parallel. The plan result becomes a view through PlanoEAssinatura.Montar and is
 * drawn into a scrolling flow panel; each redraw disposes the old controls and refits the window
 * height to the content. All reloads go through Carregar, which the _consultando flag keeps from
 * overlapping, and the subscription buttons only open pages in the external browser.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using LorsaNex.Conta;
using Valvotra.App.Controls;
using Valvotra.Core.Apresentacao;

namespace Valvotra.App;

/// Plano e assinatura: consulta o plano no servidor e mostra a situação por extenso, o que está
/// incluso (ou o teste) e os avisos. Os botões de contratar/gerenciar abrem o site no navegador.
/// A cópia e as decisões ficam em Core.Apresentacao.PlanoEAssinatura.
internal sealed class FormPlanoEAssinatura : Form
{
    /// <summary>
    /// Account service that handles every plan, trial and test-environment call, and is also passed
    /// to the device-choice dialog.
    /// </summary>
    private readonly ServicoDeConta _conta;
    /// <summary>
    /// Optional synchronous call into the local agent that takes a trigger name and returns its
    /// remote-use payload. It is only invoked through Task.Run; when it is null, no remote-use card
    /// is drawn.
    /// </summary>
    private readonly Func<string, LorsaNex.Ipc.AgentUsoRemotoPayload?>? _usoRemotoDoAgente;
    private readonly FlowLayoutPanel _corpo;
    private readonly Label _situacao;
    private readonly Label _faixaDeTeste;
    private readonly ValvotraButton _atualizar;
    /// <summary>
    /// Set just before the browser opens and cleared by the first Activated event afterwards, so
    /// each trip out causes exactly one reload.
    /// </summary>
    private bool _voltandoDoNavegador;
    /// <summary>
    /// Makes Carregar return early while another load is still running; PedirTeste also checks it
    /// before sending a request.
    /// </summary>
    private bool _consultando;

    internal FormPlanoEAssinatura(
        ServicoDeConta conta,
        Func<string, LorsaNex.Ipc.AgentUsoRemotoPayload?>? usoRemotoDoAgente = null)
    {
        _conta = conta;
        _usoRemotoDoAgente = usoRemotoDoAgente;
        Text = "Plano e assinatura";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        // Referências na autoescala de design (96 pontos/pol.).
        AutoScaleDimensions = new SizeF(96f, 96f);
        BackColor = ValvotraTheme.Navy;
        ForeColor = ValvotraTheme.Texto;
        Font = ValvotraTheme.Fonte(9.75f);
        // Design size at 96 DPI. AjustarAltura later fits the height to the content and caps it at
        // this same 560, scaled.
        ClientSize = new Size(560, 560);
        Padding = new Padding(20, 16, 20, 12);

        Label titulo = new()
        {
            Text = "Plano e assinatura",
            Font = ValvotraTheme.FonteTitulo(13f, FontStyle.Bold),
            ForeColor = ValvotraTheme.Texto,
            Dock = DockStyle.Top,
            AutoSize = false,
            Height = 34,
        };
        _situacao = new Label
        {
            Dock = DockStyle.Top,
            AutoSize = false,
            Height = 22,
            ForeColor = ValvotraTheme.TextoSecundario,
            Text = "Consultando o seu plano…",
        };
        _faixaDeTeste = new Label
        {
            Dock = DockStyle.Top,
            AutoSize = false,
            Height = 48,
            Visible = false,
            BackColor = ValvotraTheme.Alerta,
            ForeColor = Color.Black,
            Font = ValvotraTheme.Fonte(9f, FontStyle.Bold),
            Padding = new Padding(8, 4, 8, 4),
        };
        _corpo = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            BackColor = ValvotraTheme.Navy,
        };
        // Atualizar e Fechar ficam fixos, encostados no fundo do quadro.
        _atualizar = new ValvotraButton("Atualizar", PesoDoBotao.Superficie) { Dock = DockStyle.Bottom };
        // While a load runs, the button is disabled and Carregar would return early anyway.
        _atualizar.Click += async (_, _) => await Carregar("atualizar");
        ValvotraButton fechar = new("Fechar", PesoDoBotao.Fantasma) { Dock = DockStyle.Bottom };
        fechar.Click += (_, _) => Close();

        // Docking is resolved from the last-added control back to the first. The title takes the
        // top edge, then the test banner, then the status line; Fechar takes the bottom edge,
        // Atualizar sits above it, and the panel added first fills what remains.
        Controls.Add(_corpo);
        Controls.Add(_atualizar);
        Controls.Add(fechar);
        Controls.Add(_situacao);
        Controls.Add(_faixaDeTeste);
        Controls.Add(titulo);

        // The first load runs once the form is visible, so the "Consultando" status text shows
        // while the user waits.
        Shown += async (_, _) => await Carregar("plano-e-assinatura");
        // Voltando do navegador, nova consulta — mas só uma vez por ida.
        Activated += async (_, _) =>
        {
            if (!_voltandoDoNavegador)
            {
                return;
            }

            // Cleared before awaiting, so a second activation during the load does not start
            // another reload.
            _voltandoDoNavegador = false;
            await Carregar("compra");
        };
    }

    /// <summary>
    /// Single reload path. It returns at once if a load is running; otherwise it disables
    /// Atualizar, resolves the test environment, and then either shows the test sign-in or fetches
    /// the plan and remote-use decision and redraws. The gatilho string goes only to the agent
    /// query.
    /// </summary>
    private async Task Carregar(string gatilho = "plano-e-assinatura")
    {
        if (_consultando)
        {
            return;
        }

        _consultando = true;
        _atualizar.Enabled = false;
        _situacao.Text = "Consultando o seu plano…";
        try
        {
            // Ambiente de contas de teste, quando houver; fora dele, null.
            ContaComercialDeTeste? teste = _conta.ComercialDeTeste();
            MostrarAmbiente(teste);
            // Ambiente de teste ainda sem conta de teste entrada: pedir o e-mail e a senha aqui.
            if (teste is { Conectada: false })
            {
                // When the test account is not connected, no plan query is made: the body is
                // replaced with the sign-in fields and the status line is cleared.
                DesenharEntradaDoTeste();
                _situacao.Text = string.Empty;
                return;
            }

            // A consulta local ao agente independe da do servidor: roda em paralelo.
            Task<DecisaoDoUsoRemoto?> usoRemoto = ConsultarUsoRemoto(gatilho);
            (DadosDoPlano? dados, FalhaDaConsultaDoPlano? falha) = await _conta.ConsultarPlanoAsync();
            // Awaited after the server call. ConsultarUsoRemoto turns agent failures into null, so
            // this await does not throw for them.
            DecisaoDoUsoRemoto? decisao = await usoRemoto;
            // The form may have been closed during the awaits, so drawing stops here.
            if (IsDisposed || Disposing)
            {
                return;
            }

            Desenhar(
                PlanoEAssinatura.Montar(dados, falha, DateTimeOffset.Now),
                teste,
                decisao);
            // The success line appears only when the server answered without a failure; otherwise
            // any message comes from the view itself.
            _situacao.Text = falha is null ? "Confirmado pelo servidor agora." : string.Empty;
        }
        // Qualquer outra exceção do caminho da consulta cai aqui dentro: a janela recusa a
        // consulta e segue aberta, em vez de fechar como uma Task não observada.
        catch (OutOfMemoryException)
        {
            throw;
        }
#pragma warning disable CA1031 // o botão async não pode deixar a exceção subir como void
        catch (Exception)
        {
            if (IsDisposed || Disposing)
            {
                return;
            }

            // Any unexpected error is drawn as the NaoSeiDistribuidora failure, with null for both
            // the test account and the remote-use decision.
            Desenhar(PlanoEAssinatura.Montar(null, FalhaDaConsultaDoPlano.NaoSeiDistribuidora, DateTimeOffset.Now), null, null);
            _situacao.Text = string.Empty;
        }
#pragma warning restore CA1031
        finally
        {
            // Runs on every exit, including the early returns for the test sign-in and for a
            // closed form, so later loads are not blocked.
            _consultando = false;
            if (!IsDisposed)
            {
                _atualizar.Enabled = true;
            }
        }
    }

    /// <summary>
    /// Decisão do uso remoto pelo canal do agente local, fora da thread de UI.
    /// Sem agente ou com falha no canal → null.
    /// </summary>
    private async Task<DecisaoDoUsoRemoto?> ConsultarUsoRemoto(string gatilho)
    {
        try
        {
            Func<string, LorsaNex.Ipc.AgentUsoRemotoPayload?>? agente = _usoRemotoDoAgente;
            if (agente is null)
            {
                return null;
            }

            LorsaNex.Ipc.AgentUsoRemotoPayload? payload =
                await Task.Run(() => agente(gatilho));
            // A null payload from the agent also yields a null decision.
            return payload?.ParaDecisao();
        }
        catch (OutOfMemoryException)
        {
            throw;
        }
#pragma warning disable CA1031 // o cartão do uso remoto é complemento da janela
        catch (Exception)
        {
            return null;
        }
#pragma warning restore CA1031
    }

    /// Avisa o agente do gatilho sem esperar a resposta nem montar o cartão.
    private void Gatilho(string gatilho)
    {
        Func<string, LorsaNex.Ipc.AgentUsoRemotoPayload?>? agente = _usoRemotoDoAgente;
        if (agente is not null)
        {
            // Fire-and-forget: the agent's result and any exception from the call are discarded.
            _ = Task.Run(() => agente(gatilho));
        }
    }

    /// A tela da escolha de aparelhos, com uma nova consulta ao voltar.
    private void AbrirEscolhaDeAparelhos()
    {
        using FormEscolherAparelhos escolha = new(_conta, Gatilho);
        // Modal. The dialog receives Gatilho so it can notify the agent without waiting for an
        // answer.
        escolha.ShowDialog(this);
        // Reload after the dialog closes, not awaited; if a load is already running, this call
        // returns at once.
        _ = Carregar("escolha-gravada");
    }

    /// Largura útil do conteúdo: a largura do corpo menos a barra de rolagem vertical.
    private int LarguraUtil => Math.Max(
        200, _corpo.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 8);

    /// <summary>
    /// AutoSize with a MaximumSize width and zero height makes long text wrap onto more lines
    /// instead of widening the panel. The width is read when the label is created, so a later
    /// resize does not rewrap it.
    /// </summary>
    private Label Texto(string texto, Color? cor = null, bool negrito = false) => new()
    {
        Text = texto,
        AutoSize = true,
        MaximumSize = new Size(LarguraUtil, 0),
        ForeColor = cor ?? ValvotraTheme.Texto,
        Font = negrito ? ValvotraTheme.Fonte(9.75f, FontStyle.Bold) : ValvotraTheme.Fonte(9.75f),
        Margin = new Padding(0, 4, 0, 6),
    };

    /// Botão na largura útil, no peso pedido.
    private ValvotraButton Botao(string texto, PesoDoBotao peso, Action acao)
    {
        // Fixed at LarguraUtil. For example, a 520-pixel panel minus a 17-pixel scrollbar minus 8
        // gives 495; anything below 200 is raised to 200.
        ValvotraButton botao = new(texto, peso)
        {
            AutoSize = false,
            Width = LarguraUtil,
            Margin = new Padding(0, 4, 0, 4),
        };
        // The click handler does not await acao, so an async lambda passed here runs to its first
        // await and the click returns.
        botao.Click += (_, _) => acao();
        return botao;
    }

    /// <summary>
    /// With no test account, hides the banner and restores the plain title; otherwise fills the
    /// banner and marks the title.
    /// </summary>
    private void MostrarAmbiente(ContaComercialDeTeste? teste)
    {
        if (teste is null)
        {
            _faixaDeTeste.Visible = false;
            Text = "Plano e assinatura";
            return;
        }

        AmbienteComercialDeTeste ambiente = teste.Ambiente;
        // The expiry time is converted to local time and shown as day/month/year hour:minute.
        _faixaDeTeste.Text =
            $"AMBIENTE DE TESTE — projeto {ambiente.ProjetoDeTeste}, até {ambiente.ExpiraEm.ToLocalTime():dd/MM/yyyy HH:mm}. "
            + "Só esta janela usa o teste; busca, aparelhos e autorização continuam na sua conta real.";
        _faixaDeTeste.Visible = true;
        Text = "Plano e assinatura — AMBIENTE DE TESTE";
    }

    private void LimparCorpo()
    {
        // Dispose dos controles filhos desenhados numa consulta anterior.
        foreach (Control antigo in _corpo.Controls.Cast<Control>().ToList())
        {
            antigo.Dispose();
        }

        _corpo.Controls.Clear();
    }

    /// <summary>
    /// Draws the sign-in form for the test environment: email, masked password, submit button and
    /// an error label, all in the suspended panel.
    /// </summary>
    private void DesenharEntradaDoTeste()
    {
        // SuspendLayout pairs with the ResumeLayout in ConcluirCorpo, which both drawing methods
        // call at their end.
        _corpo.SuspendLayout();
        LimparCorpo();
        _corpo.Controls.Add(Texto(
            "Entre com uma conta do ambiente de teste. Ela não é a sua conta do Valvotra e não fica gravada neste computador.",
            ValvotraTheme.TextoSecundario));
        TextBox email = new() { Width = LarguraUtil, PlaceholderText = "E-mail da conta de teste" };
        TextBox senha = new()
        {
            Width = LarguraUtil,
            PlaceholderText = "Senha",
            UseSystemPasswordChar = true,
        };
        email.BorderStyle = BorderStyle.FixedSingle;
        email.BackColor = ValvotraTheme.Superficie;
        email.ForeColor = Color.White;
        email.Margin = new Padding(0, 4, 0, 4);
        senha.BorderStyle = BorderStyle.FixedSingle;
        senha.BackColor = ValvotraTheme.Superficie;
        senha.ForeColor = Color.White;
        senha.Margin = new Padding(0, 4, 0, 4);
        Label erro = Texto(string.Empty, ValvotraTheme.Vermelho);
        // Declared before assignment so the click lambda can refer to its own button.
        ValvotraButton? entrar = null;
        entrar = Botao("Entrar no ambiente de teste", PesoDoBotao.Primario, async () =>
        {
            // Disabled during the request to block a second submission; it is re-enabled only on
            // failure, because success redraws the whole body.
            entrar!.Enabled = false;
            erro.Text = string.Empty;
            // A null result means sign-in succeeded; otherwise the string is shown in the error
            // label. The email is trimmed, but the password is sent as typed.
            string? falha = await _conta.EntrarNoTesteAsync(email.Text.Trim(), senha.Text);
            if (IsDisposed || Disposing)
            {
                return;
            }

            // The password box is emptied after every attempt, whether it succeeded or not.
            senha.Text = string.Empty;
            if (falha is null)
            {
                // On success, Carregar now finds a connected test account and goes on to the plan
                // query.
                await Carregar("plano-e-assinatura");
            }
            else
            {
                erro.Text = falha;
                entrar.Enabled = true;
            }
        });
        _corpo.Controls.Add(email);
        _corpo.Controls.Add(senha);
        _corpo.Controls.Add(entrar);
        _corpo.Controls.Add(erro);
        ConcluirCorpo();
    }

    /// <summary>
    /// Fills the body in a fixed order: test account line and sign-out, message, label/value lines,
    /// notice, then the remote-use card or its text notice. After that come the device shortcut,
    /// the device-limit warning and the trial block, and last either the test hint or the contract
    /// and manage actions.
    /// </summary>
    private void Desenhar(VisaoDoPlano visao, ContaComercialDeTeste? teste, DecisaoDoUsoRemoto? usoRemoto)
    {
        _corpo.SuspendLayout();
        LimparCorpo();
        // Ambiente de teste: o e-mail da conta de teste e o caminho de volta ao ambiente real.
        if (teste is not null)
        {
            _corpo.Controls.Add(Texto($"Conta de teste: {teste.Email}", ValvotraTheme.Alerta, negrito: true));
            _corpo.Controls.Add(Botao(
                "Sair do ambiente de teste",
                PesoDoBotao.Fantasma,
                () =>
                {
                    // After leaving the test environment, the reload sees no test account and
                    // queries the real plan.
                    _conta.SairDoTeste();
                    _ = Carregar("plano-e-assinatura");
                }));
        }

        if (visao.Mensagem is not null)
        {
            // MensagemDeErro selects red for errors and the secondary colour otherwise.
            _corpo.Controls.Add(Texto(visao.Mensagem, visao.MensagemDeErro ? ValvotraTheme.Vermelho : ValvotraTheme.TextoSecundario));
        }

        foreach ((string rotulo, string valor) in visao.Linhas)
        {
            _corpo.Controls.Add(Texto($"{rotulo}:  {valor}"));
        }

        if (visao.Aviso is not null)
        {
            _corpo.Controls.Add(Texto(visao.Aviso, ValvotraTheme.TextoSecundario));
        }

        // Uma negativa do uso remoto tem a sua mensagem própria no cartão — sem repetir o aviso por extenso.
        bool negativaNoCard = usoRemoto is not null && !usoRemoto.Conectar && usoRemoto.Texto is not null;
        if (negativaNoCard)
        {
            // The card's constructor receives true when there is no test account.
            FaixaDoPlano card = new(teste is null)
            {
                // A largura útil, sem a barra de rolagem.
                Width = LarguraUtil,
                Margin = new Padding(0, 4, 0, 6),
            };
            // Only EscolherAparelhos and VerPlanos are handled here; any other action from the
            // card does nothing.
            card.PediuAcao += acao =>
            {
                if (acao == AcaoDoUsoRemoto.EscolherAparelhos)
                {
                    AbrirEscolhaDeAparelhos();
                }
                else if (acao == AcaoDoUsoRemoto.VerPlanos)
                {
                    // Opening the browser sets the return flag, so coming back to the window
                    // reloads the plan.
                    AbrirNoNavegador("https://www.assinaturas.example/planos/");
                }
            };
            _corpo.Controls.Add(card);
            // Mostrar runs after the card is added to the panel. usoRemoto is non-null here
            // because negativaNoCard required it.
            card.Mostrar(usoRemoto!);
        }
        else if (visao.AvisoDeUsoRemoto is { } avisoRemoto)
        {
            // Without a card, the view's own remote-use notice, if it has one, is shown as plain
            // text.
            _corpo.Controls.Add(Texto(avisoRemoto, ValvotraTheme.TextoSecundario));
        }

        // O atalho da escolha de aparelhos — SÓ quando o cartão não já o oferece acima.
        if (usoRemoto is { } decisao
            && PermissaoDoUsoRemoto.MostrarAtalhoDaEscolha(decisao)
            && !(negativaNoCard && decisao.Acao == AcaoDoUsoRemoto.EscolherAparelhos))
        {
            // Drawn when the permission rule allows it, except when the card already offers
            // EscolherAparelhos. For example, a negative decision whose action is
            // EscolherAparelhos draws the card but no extra button.
            _corpo.Controls.Add(Botao(
                "Escolher aparelhos",
                PesoDoBotao.Superficie,
                AbrirEscolhaDeAparelhos));
        }

        // Aviso do limite de aparelhos da conta, fora do ambiente de teste.
        if (teste is null && _conta.AvisoDeLimiteDeAparelhos is { } limiteBase)
        {
            // Read from the account service at draw time, and skipped in the test environment.
            _corpo.Controls.Add(Texto(limiteBase, ValvotraTheme.Vermelho));
        }

        if (visao.Teste is { } bloco)
        {
            DesenharTeste(bloco);
        }

        if (teste is not null)
        {
            // In the test environment the real site buttons are never drawn. If the view would
            // allow contracting or managing, only a hint about the test site and Atualizar
            // appears.
            if (visao.PodeContratar || visao.Gerenciar == AcaoDeGerenciar.GerenciarNoSite)
            {
                _corpo.Controls.Add(Texto(
                    "Ambiente de teste: contrate ou gerencie pelo site de TESTE, com esta mesma conta de teste, e depois use \"Atualizar\" aqui.",
                    ValvotraTheme.TextoSecundario));
            }

            ConcluirCorpo();
            // Ends the test-environment path, so everything below applies only to the real
            // account.
            return;
        }

        if (visao.PodeContratar)
        {
            _corpo.Controls.Add(Texto("Assinar", negrito: true));
            _corpo.Controls.Add(Texto("A contratação é feita no site, com cartão (Stripe). Ao voltar para esta janela, o plano é consultado de novo.", ValvotraTheme.TextoSecundario));
            _corpo.Controls.Add(Botao(
                "Ver planos e assinar no site",
                PesoDoBotao.Primario,
                () => AbrirNoNavegador("https://www.assinaturas.example/planos/")));
        }

        // Values of AcaoDeGerenciar not listed here add nothing to the body.
        switch (visao.Gerenciar)
        {
            case AcaoDeGerenciar.GerenciarNoSite:
                _corpo.Controls.Add(Botao(
                    "Gerenciar assinatura no site",
                    PesoDoBotao.Superficie,
                    () => AbrirNoNavegador("https://www.assinaturas.example/conta/assinatura/")));
                break;
            case AcaoDeGerenciar.FalarComSuporte:
            case AcaoDeGerenciar.SomenteAcompanhar:
                // Shows the view's text, or an empty label when that text is null.
                _corpo.Controls.Add(Texto(visao.TextoDoGerenciar ?? string.Empty, ValvotraTheme.TextoSecundario));
                break;
        }

        // Fallback link to the plans page. It appears when PodeContratar is false and Mensagem is
        // null; any message suppresses it.
        if (!visao.PodeContratar && visao.Mensagem is null)
        {
            _corpo.Controls.Add(Botao(
                "Ver planos",
                PesoDoBotao.Fantasma,
                () => AbrirNoNavegador("https://www.assinaturas.example/planos/")));
        }

        ConcluirCorpo();
    }

    /// Retoma o quadro depois de um Suspend e reajusta a altura da janela.
    private void ConcluirCorpo()
    {
        _corpo.ResumeLayout();
        AjustarAltura();
    }

    /// O quadro tem que caber na tela: a altura segue o conteúdo, entre um mínimo e o menor entre
    /// a altura de design e a área útil do monitor; o que passar disso rola. Com a janela visível,
    /// ela se desloca para manter o centro.
    private void AjustarAltura()
    {
        // Converts a 96-DPI design value to the control's DPI: at 144 DPI, 560 becomes 840 and 300
        // becomes 450.
        int Escala(int px) => (int)Math.Round(px * DpiDoControle.De(this) / 96f);

        if (IsDisposed || Disposing)
        {
            return;
        }

        // Altura natural do conteúdo, medida a partir do último controle.
        int naturalCorpo = 0;
        foreach (Control controle in _corpo.Controls)
        {
            // Subtracting AutoScrollPosition.Y, which is zero or negative, undoes scrolling so
            // heights are measured in content coordinates. For example, Bottom 120 plus margin 6
            // while scrolled to -40 counts as 166.
            naturalCorpo = Math.Max(
                naturalCorpo,
                controle.Bottom + controle.Margin.Bottom - _corpo.AutoScrollPosition.Y);
        }

        // Height used around the panel by the title, banner, status line and buttons: the form's
        // client height minus the panel's.
        int descontado = ClientSize.Height - _corpo.ClientSize.Height;
        int tetoDeDesign = Escala(560);
        // The screen limit subtracts the window frame (Height minus ClientSize.Height) from the
        // monitor's working area.
        int teto = Math.Min(
            tetoDeDesign,
            Screen.FromControl(this).WorkingArea.Height - (Height - ClientSize.Height));
        // Math.Clamp throws when its minimum exceeds its maximum, and the Math.Max prevents that
        // on a very short screen. Example at 96 DPI: 150 around the panel, 200 of content, no
        // padding and 8 extra give 358, which lies within 300 to 560.
        int alvoDoCliente = Math.Clamp(
            descontado + naturalCorpo + _corpo.Padding.Vertical + Escala(8),
            Escala(300),
            Math.Max(Escala(300), teto));
        int delta = alvoDoCliente - ClientSize.Height;
        // Changes under 2 pixels are ignored, so rounding does not cause repeated resizes.
        if (Math.Abs(delta) < 2)
        {
            return;
        }

        ClientSize = new Size(ClientSize.Width, alvoDoCliente);
        if (Visible)
        {
            // Moves the window by half the change so its centre stays put; shrinking by 100 makes
            // delta -100 and moves the top down by 50.
            Top -= delta / 2;
        }
    }

    private void DesenharTeste(BlocoDoTeste teste)
    {
        _corpo.Controls.Add(Texto("Teste gratuito de 14 dias", negrito: true));
        _corpo.Controls.Add(Texto(teste.Texto, ValvotraTheme.TextoSecundario));
        switch (teste.Tipo)
        {
            // Both radio buttons sit in the same panel, so they form one group with Personal
            // preselected.
            case TipoDoBlocoDoTeste.PodeAtivar:
                RadioButton personal = new()
                {
                    Text = "Personal — até 3 aparelhos",
                    Checked = true,
                    AutoSize = true,
                    ForeColor = ValvotraTheme.Texto,
                    Margin = new Padding(0, 2, 0, 2),
                };
                RadioButton pro = new()
                {
                    Text = "Pro — até 10 aparelhos",
                    AutoSize = true,
                    ForeColor = ValvotraTheme.Texto,
                    Margin = new Padding(0, 2, 0, 6),
                };
                _corpo.Controls.Add(personal);
                _corpo.Controls.Add(pro);
                _corpo.Controls.Add(Botao(
                    "Começar o teste grátis",
                    PesoDoBotao.Primario,
                    () => _ = PedirTeste(ativar: true, pro.Checked ? "pro" : "personal")));
                break;
            case TipoDoBlocoDoTeste.Ativo:
                // A switch button appears only when the view names a target plan; otherwise this
                // block shows just its title and text.
                string? destino = teste.TrocarPara;
                if (destino is not null)
                {
                    _corpo.Controls.Add(Botao(
                        "Trocar para o " + PlanoEAssinatura.NomeDoPlano(destino) + " (o prazo não muda)",
                        PesoDoBotao.Superficie,
                        () => _ = PedirTeste(ativar: false, destino)));
                }

                break;
        }
    }

    /// <summary>
    /// Sends an activation or switch request, reports refusal or a lost connection in a message
    /// box, then reloads unless the form was closed.
    /// </summary>
    private async Task PedirTeste(bool ativar, string plano)
    {
        // Ignored while a load is in progress.
        if (_consultando)
        {
            return;
        }

        _situacao.Text = ativar ? "Ativando o teste…" : "Trocando o plano do teste…";
        ResultadoDoTeste? resultado = ativar
            ? await _conta.AtivarTesteAsync(plano)
            : await _conta.TrocarPlanoDoTesteAsync(plano);
        if (IsDisposed || Disposing)
        {
            return;
        }

        // A null result means the server could not be reached, and the message tells the user that
        // nothing was changed.
        if (resultado is null)
        {
            MessageBox.Show(
                this,
                "Não foi possível falar com o servidor agora. Nada foi alterado; tente de novo em instantes.",
                Text,
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
        else if (!resultado.Ok)
        {
            // Known refusal reasons map to text through MensagensDoTeste; a missing or unknown
            // reason gets a generic message.
            string explicacao = resultado.Motivo is not null
                              && PlanoEAssinatura.MensagensDoTeste.TryGetValue(resultado.Motivo, out string? msg)
                ? msg
                : "O servidor não aceitou o pedido.";
            MessageBox.Show(this, explicacao, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        await Carregar(ativar ? "ativacao-do-teste" : "troca-de-plano-no-teste");
    }

    /// Abre o navegador do usuário no endereço (as compras e o portal são do site, nunca do app).
    private void AbrirNoNavegador(string endereco)
    {
        // Set before launching so that returning to the window triggers one reload; it is reset
        // below if the launch fails.
        _voltandoDoNavegador = true;
        try
        {
            using Process? process = AberturaPeloSistema.Abrir(endereco);
        }
#pragma warning disable CA1031 // falha ao abrir o navegador não pode fechar a janela
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
#pragma warning restore CA1031
        {
            // Only Win32Exception and InvalidOperationException are caught here; any other
            // exception propagates.
            _voltandoDoNavegador = false;
            // The address is included in the message so the user can open it by hand.
            MessageBox.Show(
                this,
                "Não foi possível abrir o navegador. Acesse " + endereco,
                Text,
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
    }
}
