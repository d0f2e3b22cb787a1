/*
 * Shows one row per download order, each with a status text or a drawn progress bar, and lets the
 * user open a finished file. Callers on any thread use Situacao or Andamento, which put the update
 * on a concurrent queue. Esvaziar then drains that queue on the UI thread, updating each row's
 * text, tooltip, colour, progress snapshot and path, and repainting only that row. Updates that
 * arrive before the window handle exists stay queued until OnShown drains them. An open request
 * made that early is also held until OnShown. The Abrir button is enabled only while exactly one
 * selected row has a recorded path.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.Windows.Forms;
using LorsaNex.Ipc;
using LorsaNex.Explorar;
using Valvotra.App.Controls;

namespace Valvotra.App;

/// <summary>
/// Andamento dos downloads: uma encomenda por linha, com a situação de cada uma.
/// Toda atualização passa pela fila e é aplicada na pista da interface.
/// </summary>
internal sealed class FormAndamentoDoExplorar : Form
{
    /// <summary>
    /// Optional callback that opens a path; when null the Abrir button is hidden and every open
    /// request does nothing.
    /// </summary>
    private readonly Action<string>? _abrirCaminho;
    /// <summary>
    /// Path asked for before the handle existed; OnShown consumes it once.
    /// </summary>
    private string? _abrirAoMostrar;
    private readonly ListView _lista = new()
    {
        View = View.Details,
        FullRowSelect = true,
        MultiSelect = false,
        HideSelection = false,
        HeaderStyle = ColumnHeaderStyle.Nonclickable,
        BorderStyle = BorderStyle.None,
        ShowItemToolTips = true
    };
    private readonly ValvotraButton _abrir = new("Abrir", PesoDoBotao.Primario);
    private readonly ValvotraButton _fechar = new("Fechar", PesoDoBotao.Fantasma);
    /// <summary>
    /// Filled only in the constructor, so updates for keys not listed there are dropped by
    /// Esvaziar.
    /// </summary>
    private readonly Dictionary<string, ListViewItem> _linhas = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _caminhos = new(StringComparer.Ordinal);
    /// <summary>
    /// Latest progress snapshot per key; whether a key is present decides if DesenharCelula draws
    /// progress or plain text.
    /// </summary>
    private readonly Dictionary<string, DownloadNaJanela> _andamentos = new(StringComparer.Ordinal);
    private readonly Font _fonteDoAndamento = ValvotraTheme.Fonte(8f);
    /// <summary>
    /// The 1×34 images are never shown; they only make every row 34 pixels tall.
    /// </summary>
    private readonly ImageList _alturaDaLinha = new() { ImageSize = new Size(1, 34) };
    /// <summary>
    /// Written from any thread, read only by Esvaziar on the UI thread.
    /// </summary>
    private readonly ConcurrentQueue<(string chave, string texto, bool falhou, string? caminho,
        DownloadNaJanela? andamento)> _fila = new();

    /// <param name="itens">Em ordem, com os nomes que a pessoa reconhece.</param>
    internal FormAndamentoDoExplorar(string titulo, string cabecalho,
        IReadOnlyList<(string chave, string nome)> itens, Action<string>? abrirCaminho)
    {
        _abrirCaminho = abrirCaminho;
        Text = titulo;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(560, 380);
        MinimumSize = new Size(420, 260);
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;
        BackColor = ValvotraTheme.Navy;
        ForeColor = Color.White;
        Font = ValvotraTheme.Fonte(10f);
        Padding = new Padding(16);

        var topo = new Label
        {
            Text = cabecalho, Dock = DockStyle.Top, Height = 44,
            ForeColor = ValvotraTheme.TextoSecundario, AutoEllipsis = true
        };

        _lista.Dock = DockStyle.Fill;
        _lista.BackColor = ValvotraTheme.Superficie;
        _lista.ForeColor = Color.White;
        _lista.Columns.Add("Arquivo", 250);
        _lista.Columns.Add("Situação", 260);
        _lista.SmallImageList = _alturaDaLinha;
        // DrawItem does nothing, so each cell, including the first, is painted by DesenharCelula.
        _lista.OwnerDraw = true;
        _lista.DrawColumnHeader += (_, e) => e.DrawDefault = true;
        _lista.DrawItem += (_, _) => { };
        _lista.DrawSubItem += DesenharCelula;
        foreach (var (chave, nome) in itens)
        {
            // Tag keeps the key so drawing code can find the row's progress snapshot.
            var linha = new ListViewItem(nome) { ToolTipText = nome, Tag = chave };
            linha.SubItems.Add("Aguardando…");
            // A repeated key overwrites the earlier entry, so only the last row with that key
            // receives updates, though both rows are listed.
            _linhas[chave] = linha;
            _lista.Items.Add(linha);
        }
        _lista.SelectedIndexChanged += (_, _) => AtualizarAbrir();
        _lista.DoubleClick += (_, _) => AbrirSelecionado();

        var rodape = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 46,
            BackColor = ValvotraTheme.Navy,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(0, 8, 0, 0)
        };
        _fechar.AutoSize = true;
        _fechar.DialogResult = DialogResult.Cancel;
        _abrir.AutoSize = true;
        _abrir.Visible = abrirCaminho is not null;
        // Starts disabled; AtualizarAbrir enables it once a selected row has a path.
        _abrir.Enabled = false;
        _abrir.Click += (_, _) => AbrirSelecionado();
        rodape.Controls.Add(_fechar);
        rodape.Controls.Add(_abrir);

        // The list with Fill is added first and the docked header and footer last, so those two
        // take their space and the list fills what remains.
        Controls.Add(_lista);
        Controls.Add(topo);
        Controls.Add(rodape);
        CancelButton = _fechar;
    }

    /// <summary>Monta a situação de uma encomenda (pista de fundo, tudo vem da fila).</summary>
    internal void Situacao(string chave, string texto, bool falhou = false, string? caminho = null) =>
        Enfileirar(chave, texto, falhou, caminho, null);

    /// <summary>
    /// Monta o andamento de uma encomenda; a linha passa a ser desenhada com o andamento.
    /// </summary>
    internal void Andamento(string chave, DownloadNaJanela estado, string? caminho = null) =>
        Enfileirar(chave, TextoDoAndamento(estado), false, caminho, estado);

    /// <summary>
    /// A finished download shows a received summary built from size, speed and duration; otherwise
    /// its own card text.
    /// </summary>
    internal static string TextoDoAndamento(DownloadNaJanela e) =>
        e.Concluido ? ApresentacaoDoExplorar.RecebidoCom(e.Tamanho, e.Velocidade, e.Duracao)
        : e.ParaOCartao();

    /// <summary>Abre um arquivo a pedido, se esta janela estiver aberta: a mesma ação da linha.</summary>
    internal void AbrirSeAberta(string caminho)
    {
        if (_abrirCaminho is null || IsDisposed) return;
        if (!IsHandleCreated) { _abrirAoMostrar = caminho; return; } // abre ao aparecer
        try
        {
            // Runs later on the UI thread and rechecks that the window is still undisposed and
            // visible.
            BeginInvoke(() =>
            {
                if (!IsDisposed && Visible) _abrirCaminho(caminho);
            });
        }
        catch (InvalidOperationException) { }
    }

    private void Enfileirar(string chave, string texto, bool falhou, string? caminho,
        DownloadNaJanela? andamento)
    {
        // Updates with a null key, or after disposal, are discarded.
        if (chave is null || IsDisposed) return;
        _fila.Enqueue((chave, texto, falhou, caminho, andamento));
        if (!IsHandleCreated) return; // esvazia ao aparecer
        // One drain per update is posted, but a drain empties the whole queue, so later posted
        // drains may find nothing to do.
        try { BeginInvoke(Esvaziar); }
        catch (InvalidOperationException) { } // janela fechando: a fila já não importa
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Applies every update queued before the handle existed.
        Esvaziar();
        if (_abrirAoMostrar is { } caminho && _abrirCaminho is not null)
        {
            // Cleared before the callback so the pending open runs only once.
            _abrirAoMostrar = null;
            _abrirCaminho(caminho); // a janela já está na tela
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The form owns this font and image list, so it releases them here.
            _fonteDoAndamento.Dispose();
            _alturaDaLinha.Dispose();
        }
        base.Dispose(disposing);
    }

    private void Esvaziar()
    {
        if (IsDisposed) return;
        while (_fila.TryDequeue(out var atualização))
        {
            // Rows are matched by key; unknown keys are skipped.
            if (!_linhas.TryGetValue(atualização.chave, out var linha)) continue;
            linha.SubItems[1].Text = atualização.texto;
            // For example, a row named "a.zip" with text "50%" gets the tooltip "a.zip — 50% · "
            // plus the signal explanation, but only while that download is in progress or
            // complete.
            linha.ToolTipText = linha.Text + " — " + atualização.texto
                + (atualização.andamento is { } a && (a.EmAndamento || a.Concluido)
                    ? " · " + a.ExplicacaoDoSinal : "");
            linha.ForeColor = atualização.falhou ? ValvotraTheme.AparelhoForaDoAr : Color.White;
            // An update without progress, such as one from Situacao, removes the snapshot, so the
            // row goes back to plain text.
            if (atualização.andamento is { } andamento) _andamentos[atualização.chave] = andamento;
            else _andamentos.Remove(atualização.chave);
            // A null path leaves any earlier path in place.
            if (atualização.caminho is not null) _caminhos[atualização.chave] = atualização.caminho;
            _lista.Invalidate(linha.Bounds);
        }
        AtualizarAbrir();
    }

    private void DesenharCelula(object? remetente, DrawListViewSubItemEventArgs e)
    {
        if (e.Item is not { } linha || e.SubItem is null) return;
        // For the first column, e.Bounds is narrowed to that column's width so it does not paint
        // over the second cell.
        var área = e.ColumnIndex == 0
            ? new Rectangle(e.Bounds.X, e.Bounds.Y, _lista.Columns[0].Width, e.Bounds.Height)
            : e.Bounds;
        using (var fundo = new SolidBrush(linha.Selected ? ValvotraTheme.FundoSelecao : _lista.BackColor))
            e.Graphics.FillRectangle(fundo, área);
        if (e.ColumnIndex == 1 && linha.Tag is string chave
            && _andamentos.TryGetValue(chave, out var andamento))
        {
            AndamentoDoDownload.DesenharNaLinha(e.Graphics, área, andamento, e.SubItem.Text,
                _fonteDoAndamento);
        }
        else
        {
            // Plain text is inset 4 pixels, cut with an ellipsis, and NoPrefix keeps "&" from
            // becoming a mnemonic.
            TextRenderer.DrawText(e.Graphics, e.SubItem.Text, _lista.Font,
                Rectangle.Inflate(área, -4, 0), linha.ForeColor,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis
                | TextFormatFlags.NoPrefix);
        }
    }

    private string? CaminhoSelecionado()
    {
        // Anything other than exactly one selected row gives no path.
        if (_lista.SelectedItems.Count != 1) return null;
        var linha = _lista.SelectedItems[0];
        // Finds the key by comparing row references; the result stays null until an update has
        // recorded a path for that key.
        foreach (var (chave, item) in _linhas)
            if (ReferenceEquals(item, linha)) return _caminhos.GetValueOrDefault(chave);
        return null;
    }

    /// <summary>
    /// Runs after every drain and selection change, so the button follows both new paths and the
    /// selection.
    /// </summary>
    private void AtualizarAbrir() =>
        _abrir.Enabled = _abrirCaminho is not null && CaminhoSelecionado() is not null;

    private void AbrirSelecionado()
    {
        // Shared by the button and a double-click on the list.
        if (_abrirCaminho is not null && CaminhoSelecionado() is { } caminho) _abrirCaminho(caminho);
    }
}
