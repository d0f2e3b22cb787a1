/*
 * Runs a user-initiated send of one file to chosen devices, in two phases within one dialog. When
 * the form is shown, PrepararAsync awaits the supplied Preparar delegate, checks the size limit
 * and asks the agent client for candidates, which fill a checked list. Enviar starts the send with
 * the checked ids and stores the returned id. It then swaps the checked list for the per-device
 * ListView and starts a 500 ms timer. Each tick polls the send state, and Aplicar redraws the
 * rows; the per-row buttons cancel or retry the selected device's offer.
 */
using Valvotra.App.Controls;
using LorsaNex.Ipc;

namespace Valvotra.App;

/// <summary>
/// O envio por vontade: escolher o arquivo e para quem mandar, acompanhar cada
/// aparelho. A situação da entrega aparece aparelho a aparelho.
/// </summary>
internal sealed class FormEnviarParaAparelhos : Form
{
    /// <summary>Prepara o arquivo a mandar; devolve o caminho enviável, ou
    /// mensagem do motivo de não ter dado.</summary>
    internal delegate Task<(string? Caminho, string? Mensagem)> Preparar(
        Action<string> aoAndamento);

    /// <summary>O candidato associado inteiro à linha — sem indexar e voltar.
    /// <c>ToString</c> devolve o nome: é o que o <see cref="CheckedListBox"/>
    /// usa para desenhar.</summary>
    private sealed record Candidato(AgentCandidatoDeEnvio C)
    {
        public override string ToString() => C.Nome;
    }

    private readonly IndexService _servico;
    private readonly Preparar _preparar;
    /// <summary>
    /// Set by PrepararAsync once the delegate returns a path; Enviar does nothing while it is null.
    /// </summary>
    private string? _caminho;
    /// <summary>
    /// Id of the running send; it stays null until Enviar succeeds, and while null AcompanharAsync
    /// returns without polling.
    /// </summary>
    private string? _envioId;

    private readonly Label _arquivo = new();
    private readonly Label _situacao = new();
    private readonly CheckedListBox _candidatos = new();
    private readonly ListView _destinos = new();
    private readonly ValvotraButton _enviar = new("Enviar", PesoDoBotao.Primario);
    private readonly ValvotraButton _cancelarUm = new("Cancelar este envio", PesoDoBotao.Superficie);
    private readonly ValvotraButton _deNovo = new("Tentar de novo", PesoDoBotao.Superficie);
    private readonly ValvotraButton _fechar = new("Fechar", PesoDoBotao.Fantasma);
    /// <summary>
    /// Polls the send state twice a second; only Enviar starts it, and it is disposed when the form
    /// closes.
    /// </summary>
    private readonly System.Windows.Forms.Timer _relogio = new() { Interval = 500 };

    internal FormEnviarParaAparelhos(IndexService servico, string nome, Preparar preparar)
    {
        _servico = servico;
        _preparar = preparar;

        Text = "Enviar para aparelhos";
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        ClientSize = new Size(560, 460);
        MinimumSize = new Size(460, 380);
        BackColor = ValvotraTheme.Navy;
        ForeColor = Color.White;
        Font = ValvotraTheme.Fonte(10f);
        Padding = new Padding(20, 12, 20, 16);

        var titulo = new Label
        {
            Text = "Enviar para aparelhos",
            Font = ValvotraTheme.FonteTitulo(16f, FontStyle.Bold),
            Dock = DockStyle.Top,
            Height = 40,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Color.White,
        };
        // Shows the name passed in until preparation replaces it with the prepared file's name and
        // size.
        _arquivo.Text = nome;
        _arquivo.Dock = DockStyle.Top;
        _arquivo.Height = 26;
        _arquivo.AutoEllipsis = true;
        _situacao.Dock = DockStyle.Top;
        _situacao.Height = 44;
        _situacao.ForeColor = ValvotraTheme.TextoSecundario;

        _candidatos.Dock = DockStyle.Fill;
        _candidatos.CheckOnClick = true;
        _candidatos.BackColor = ValvotraTheme.Superficie;
        _candidatos.ForeColor = Color.White;
        _candidatos.BorderStyle = BorderStyle.None;
        _candidatos.Visible = false;
        // ItemCheck chega antes da marca mudar: o botão "Enviar" é conferido
        // logo depois, para acompanhar na mesma hora.
        _candidatos.ItemCheck += (_, _) => BeginInvoke(new Action(() =>
            _enviar.Enabled = _candidatos.CheckedItems.Count > 0));

        _destinos.View = View.Details;
        _destinos.FullRowSelect = true;
        _destinos.MultiSelect = false;
        _destinos.Dock = DockStyle.Fill;
        _destinos.Visible = false;
        _destinos.HideSelection = false;
        _destinos.BackColor = ValvotraTheme.Superficie;
        _destinos.ForeColor = Color.White;
        _destinos.BorderStyle = BorderStyle.None;
        _destinos.Columns.Add("Aparelho", 170);
        _destinos.Columns.Add("Situação", 330);
        // A selection change re-decides which of the cancel and retry buttons apply, based on the
        // selected row's phase.
        _destinos.SelectedIndexChanged += (_, _) => AtualizarBotoes();

        var rodape = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 46,
            BackColor = ValvotraTheme.Navy,
            Padding = new Padding(0, 8, 0, 0),
        };
        foreach (ValvotraButton b in new[] { _enviar, _cancelarUm, _deNovo, _fechar })
        {
            b.AutoSize = true;
            rodape.Controls.Add(b);
        }
        _enviar.Enabled = false;
        _cancelarUm.Visible = false;
        _deNovo.Visible = false;
        _enviar.Click += (_, _) => Enviar();
        _cancelarUm.Click += (_, _) =>
        {
            // Cancelling does not redraw here; the next timer tick brings the new phase into the
            // list.
            if (DestinoSelecionado() is { } d)
                _servico.Cliente().CancelarEnvio(d.OfertaId);
        };
        _deNovo.Click += (_, _) =>
        {
            // Retrying returns a fresh state that is applied at once instead of waiting for the
            // next tick.
            if (DestinoSelecionado() is { } d)
                Aplicar(_servico.Cliente().TentarEnvioDeNovo(d.OfertaId));
        };
        _fechar.Click += (_, _) => Close();

        // Docking is laid out from the last added control backwards, so the footer and the top
        // labels claim their edges first. The two Fill lists, only one of which is visible at a
        // time, take the space left over.
        Controls.Add(_destinos);
        Controls.Add(_candidatos);
        Controls.Add(_situacao);
        Controls.Add(_arquivo);
        Controls.Add(titulo);
        Controls.Add(rodape);

        _relogio.Tick += (_, _) => AcompanharAsync();
        // Preparation starts only once the form is on screen, so progress messages have a visible
        // label to land in.
        Shown += (_, _) => PrepararAsync();
        FormClosed += (_, _) => _relogio.Dispose();
    }

    private async Task PrepararAsync()
    {
        // Progress callbacks are posted through BeginInvoke so the label is set on the UI thread;
        // ConfigureAwait(true) brings the rest of the method back to that thread too.
        var (caminho, mensagem) = await _preparar(t =>
            BeginInvoke(new Action(() => _situacao.Text = t))).ConfigureAwait(true);
        // The user may close the window while the delegate runs, so nothing more is done once the
        // form is disposed.
        if (IsDisposed) return;
        if (caminho is null)
        {
            _situacao.Text = mensagem ?? "Não deu para preparar o arquivo.";
            return;
        }
        _caminho = caminho;
        var info = new FileInfo(caminho);
        _arquivo.Text = Path.GetFileName(caminho) + " · " + FormArquivosRecebidos.Tamanho(info.Length);
        // The limit is decimal: 100 × 1000 × 1000 = 100,000,000 bytes. A file of 100,000,001 bytes
        // stops here, and no candidates are requested.
        if (info.Length > 100L * 1000 * 1000)
        {
            _situacao.Text = "O limite do envio é 100 MB por arquivo.";
            return;
        }

        // The candidate query runs on a pool thread so the window keeps responding while it waits.
        var candidatos = await Task.Run(() => _servico.Cliente().CandidatosDeEnvio()).ConfigureAwait(true);
        if (IsDisposed) return;
        // null = o pedido mesmo falhou — vazio de verdade
        // é outro motivo, e quer outra instrução.
        if (candidatos is null)
        {
            _situacao.Text = "O Agent não respondeu agora.";
            return;
        }
        if (candidatos.Count == 0)
        {
            _situacao.Text = "Nenhum aparelho autorizado está disponível para receber agora. " +
                "O aparelho precisa estar aberto e com \"Permitir receber arquivos\" ligado.";
            return;
        }
        _situacao.Text = "Escolha para onde enviar:";
        foreach (var c in candidatos)
            _candidatos.Items.Add(new Candidato(c));
        _candidatos.Visible = true;
    }

    private void Enviar()
    {
        if (_caminho is null) return;
        // Only checked entries are sent; the button stays disabled while none is checked.
        var alvos = _candidatos.CheckedItems.OfType<Candidato>().Select(c => c.C.ValvotraId).ToList();
        var (estado, erro) = _servico.Cliente().IniciarEnvio(_caminho, alvos);
        // A missing state or id means nothing started; the client's error text is shown if there
        // is one, and the picker stays so the user can try again.
        if (estado?.EnvioId is null)
        {
            _situacao.Text = erro ?? "Não deu para começar o envio.";
            return;
        }
        _envioId = estado.EnvioId;
        _candidatos.Visible = false;
        _destinos.Visible = true;
        _enviar.Visible = false;
        _cancelarUm.Visible = true;
        _deNovo.Visible = true;
        _situacao.Text = "Cada aparelho recebe por conta própria; " +
            "cancelar um não afeta os outros.";
        Aplicar(estado);
        // The first state is applied immediately so the rows appear before the first tick.
        _relogio.Start();
    }

    private async Task AcompanharAsync()
    {
        if (_envioId is null) return;
        // The id is copied into a local before the background call, so the lambda reads a fixed
        // value.
        var id = _envioId;
        var estado = await Task.Run(() => _servico.Cliente().EstadoDoEnvio(id)).ConfigureAwait(true);
        if (!IsDisposed) Aplicar(estado);
    }

    private void Aplicar(AgentEnvioPayload? e)
    {
        if (e is null) return;
        // Rows are rebuilt on every update, so the selection is remembered by OfertaId and
        // restored. If a device's row was selected, the new row with the same OfertaId is selected
        // again even if its position changed.
        var selecionado = DestinoSelecionado()?.OfertaId;
        // BeginUpdate and EndUpdate keep the clear-and-refill from redrawing row by row.
        _destinos.BeginUpdate();
        _destinos.Items.Clear();
        foreach (var d in e.Destinos)
            _destinos.Items.Add(new ListViewItem([d.Nome, Situacao(d)])
            {
                Tag = d,
                Selected = d.OfertaId == selecionado,
            });
        _destinos.EndUpdate();
        AtualizarBotoes();
    }

    private AgentDestinoDeEnvio? DestinoSelecionado()
        => _destinos.SelectedItems.Count > 0 ? _destinos.SelectedItems[0].Tag as AgentDestinoDeEnvio : null;

    private void AtualizarBotoes()
    {
        var d = DestinoSelecionado();
        // Cancel applies only while a transfer is in progress, and retry only after phases that
        // may succeed later. Other phases, or no selection, leave both disabled.
        _cancelarUm.Enabled = d is { Fase: "conectando" or "oferecendo" or "enviando" };
        _deNovo.Enabled = d is { Fase: "indisponivel" or "sem_confirmacao" or "falhou" };
    }

    /// <summary>
    /// Maps each phase string to the row text; any phase not listed here is shown as a failure with
    /// its reason.
    /// </summary>
    internal static string Situacao(AgentDestinoDeEnvio d) => d.Fase switch
    {
        "conectando" => "Conectando…",
        "oferecendo" => "Aguardando o aparelho aceitar…",
        "enviando" => "Enviando… " +
            FormArquivosRecebidos.Tamanho(d.Enviados) + " de " + FormArquivosRecebidos.Tamanho(d.Total),
        "enviado" => "Enviado",
        "ja_tinha" => "Enviado (já estava lá)",
        "recusado" => "Recusado: " + d.Motivo,
        "indisponivel" => "Indisponível agora",
        "cancelado" => "Cancelado",
        "plano" => d.Motivo,
        "sem_confirmacao" => "Sem confirmação de gravação",
        _ => "Falhou: " + d.Motivo,
    };
}
