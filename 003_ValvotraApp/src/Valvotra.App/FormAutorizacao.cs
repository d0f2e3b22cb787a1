using Valvotra.App.Controls;
using Valvotra.Autorizacao;

namespace Valvotra.App;

/// <summary>
/// A autorização deste aparelho na conta, pelo livro: sincroniza ao abrir e diz o estado numa frase só
/// (<see cref="MensagemDoEstado"/>), lista os pedidos de entrada à espera com o nome de cada aparelho e oferece o
/// que cabe a este aparelho fazer — autorizar ou negar um pedido, pedir entrada ou pedir a atualização da chave. Cada mudança no livro é avisada
/// à conta; ao fechar, a lista dos aparelhos é relida.
/// </summary>
internal sealed class FormAutorizacao : Form
{
    private readonly OrquestradorDoLivro _orquestrador;
    private readonly Func<string, string?> _nomePeloRegistro;
    private readonly Func<string, string?> _nomePeloCache;
    private readonly Func<Task> _aoMudarOLivro;
    private readonly Func<bool> _primeiroAparelhoPorConfirmar;

    private readonly Label _estado = new();
    private readonly ListBox _pendentes = new();
    private readonly List<SolicitacaoDeEntrada> _pedidos = [];
    private readonly ValvotraButton _autorizar = new("Autorizar", PesoDoBotao.Primario);
    private readonly ValvotraButton _negar = new("Negar", PesoDoBotao.Superficie);
    private readonly ValvotraButton _pedir = new("Pedir entrada na conta", PesoDoBotao.Primario);
    private readonly ValvotraButton _atualizarChave = new("Pedir aprovação da chave nova", PesoDoBotao.Superficie);
    private readonly ValvotraButton _sincronizar = new("Atualizar", PesoDoBotao.Fantasma);
    // A tela se atualiza sozinha no ritmo de quem aguarda resposta: a decisão pode vir de outro aparelho.
    private readonly System.Windows.Forms.Timer _relogio = new() { Interval = (int)(1000L * PoliticaDeConsultasDoLivro.LacoAguardandoS) };

    internal FormAutorizacao(
        AutoridadeDaConta autoridade,
        OrquestradorDoLivro orquestrador,
        Func<string, string?> nomePeloRegistro,
        Func<string, string?> nomePeloCache,
        Func<Task> aoMudarOLivro,
        Func<Task> recarregarAparelhos,
        Func<bool> primeiroAparelhoPorConfirmar)
    {
        _orquestrador = orquestrador;
        _nomePeloRegistro = nomePeloRegistro;
        _nomePeloCache = nomePeloCache;
        _aoMudarOLivro = aoMudarOLivro;
        _primeiroAparelhoPorConfirmar = primeiroAparelhoPorConfirmar;

        Text = "Autorização dos aparelhos";
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        ClientSize = new Size(540, 400);
        MinimumSize = new Size(420, 320);
        BackColor = ValvotraTheme.Navy;
        ForeColor = Color.White;
        Font = ValvotraTheme.Fonte();
        Padding = new Padding(16, 12, 16, 12);

        _estado.Dock = DockStyle.Top;
        _estado.Height = 84;
        _estado.Text = MensagemDoEstado.Sincronizando;
        var rotulo = new Label { Text = "Pedidos de entrada à espera:", Dock = DockStyle.Top, Height = 24, ForeColor = ValvotraTheme.TextoSecundario };
        _pendentes.Dock = DockStyle.Fill;
        _pendentes.BackColor = ValvotraTheme.Superficie;
        _pendentes.ForeColor = Color.White;
        _pendentes.BorderStyle = BorderStyle.None;

        var acoes = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, BackColor = ValvotraTheme.Navy, Padding = new Padding(0, 8, 0, 0) };
        foreach (var botao in new[] { _autorizar, _negar, _pedir, _atualizarChave, _sincronizar })
        {
            botao.AutoSize = true;
            botao.Visible = false;
            acoes.Controls.Add(botao);
        }
        _sincronizar.Visible = true;
        _pedir.Click += (_, _) => Agir(_orquestrador.GarantirPrimeiroPedidoAsync);
        _atualizarChave.Click += (_, _) => Agir(_orquestrador.GarantirPedidoDeAtualizacaoAsync);
        _sincronizar.Click += (_, _) => _ = SincronizarAsync();
        // O toque de quem está diante deste aparelho, o mesmo que remove um aparelho na janela principal.
        _autorizar.Click += (_, _) => Decidir(_orquestrador.AutorizarAsync);
        _negar.Click += (_, _) => Decidir(_orquestrador.NegarAsync);
        _pendentes.SelectedIndexChanged += (_, _) =>
            _autorizar.Visible = _negar.Visible = _autorizar.Enabled = _negar.Enabled = _pendentes.SelectedIndex >= 0;

        Controls.Add(_pendentes);
        Controls.Add(rotulo);
        Controls.Add(_estado);
        Controls.Add(acoes);

        // Sem mexer na escolha de quem está decidindo um pedido.
        _relogio.Tick += (_, _) => { if (_pendentes.SelectedIndex < 0) _ = SincronizarAsync(); };
        Shown += (_, _) => { _ = SincronizarAsync(); _relogio.Start(); };
        FormClosed += (_, _) => { _relogio.Dispose(); _ = recarregarAparelhos(); };
    }

    private async Task SincronizarAsync(string? ultimaAcao = null)
    {
        _estado.Text = MensagemDoEstado.Sincronizando;
        _sincronizar.Enabled = _pedir.Enabled = _atualizarChave.Enabled = false;
        EstadoDaTela? tela = null;
        string? falha = null;
        try
        {
            tela = await _orquestrador.SincronizarSemRepublicarAsync().ConfigureAwait(true);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            falha = "Não deu para falar com a conta agora: " + e.Message;
        }
        if (IsDisposed) return;
        _sincronizar.Enabled = true;
        if (tela is null)
        {
            _estado.Text = falha ?? "";
            return;
        }
        _estado.Text = MensagemDoEstado.De(tela, ultimaAcao);
        if (_primeiroAparelhoPorConfirmar())
            _estado.Text += "\r\nAinda não foi possível confirmar se a conta já tem aparelhos.";
        _pendentes.Items.Clear();
        _pedidos.Clear();
        _pedidos.AddRange(tela.Pendentes);
        _autorizar.Visible = _negar.Visible = false;
        foreach (var pedido in tela.Pendentes)
        {
            var id = pedido.Cartao.ValvotraId;
            _pendentes.Items.Add(_nomePeloRegistro(id) ?? _nomePeloCache(id) ?? id);
        }
        _pedir.Visible = _pedir.Enabled = tela.PodeSolicitar && !tela.MeuPedidoPendente;
        _atualizarChave.Visible = _atualizarChave.Enabled = tela.PrecisaAtualizarEpoca && !tela.MeuPedidoPendente;
    }

    /// <summary>A decisão sobre o pedido escolhido na lista.</summary>
    private void Decidir(Func<SolicitacaoDeEntrada, AcaoHumanaLocal, CancellationToken, Task<string>> decisao)
    {
        if (_pendentes.SelectedIndex is var i && i >= 0 && i < _pedidos.Count)
            Agir(t => decisao(_pedidos[i], AcaoHumanaLocal.APENAS_TESTE_ToqueNaTela(), t));
    }

    /// <summary>Uma ação no livro: o resultado vai para a frase, a conta é avisada e a tela se sincroniza de novo.</summary>
    private async void Agir(Func<CancellationToken, Task<string>> acao)
    {
        _pedir.Enabled = _atualizarChave.Enabled = _autorizar.Enabled = _negar.Enabled = false;
        string resultado;
        try
        {
            resultado = await acao(CancellationToken.None).ConfigureAwait(true);
            await _aoMudarOLivro().ConfigureAwait(true);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            resultado = e.Message;
        }
        if (IsDisposed) return;
        await SincronizarAsync(resultado.Split(OrquestradorDoLivro.AindaNaoEnviado, StringSplitOptions.None)[0]).ConfigureAwait(true);
        if (!IsDisposed && resultado.Contains(OrquestradorDoLivro.AindaNaoEnviado, StringComparison.Ordinal))
            _estado.Text += "\r\nO pedido ficou gravado aqui e será enviado na próxima sincronização.";
    }
}
