/*
 * Owner-draws a list box with a height per item: AlturaDoItem gives each height and DesenharItem
 * draws each row, with the item's text as the fallback. With no items it paints a centred empty
 * state of glyph, title and description, both in OnPaint and after each paint message, and
 * repaints it on resize. Each mouse-down saves the selection and top row. OnSelectedIndexChanged
 * uses them to undo clicks on items flagged by CliqueSemSelecao, and AoRolarNoClique uses them to
 * report scrolling. AtualizarSemReconstruir applies a diff plan inside BeginUpdate/EndUpdate,
 * keeping the selection by item and the top row by index.
 */
using Valvotra.Core.Apresentacao;

namespace Valvotra.App.Controls;

/// <summary>
/// A lista de cartões da janela (pastas, resultados, aparelhos): um ListBox desenhado pelo dono, com altura por item e
/// um estado vazio (glifo, título e descrição) quando não há itens.
/// </summary>
internal sealed class CardList : ListBox
{
    /// <summary>
    /// Gets the graphics, the item, its bounds and whether it is selected; the row background is
    /// already filled with BackColor.
    /// </summary>
    internal Action<Graphics, object, Rectangle, bool>? DesenharItem { get; set; }
    /// <summary>
    /// The returned height is clamped to 1..255 in OnMeasureItem; with no delegate, ItemHeight is
    /// used.
    /// </summary>
    internal Func<object, int>? AlturaDoItem { get; set; }
    /// <summary>
    /// The setters turn null into "" so the Length checks in DesenharEstadoVazio hold, and they
    /// invalidate so the empty state shows the new text.
    /// </summary>
    internal string EstadoVazioTitulo { get => _titulo; set { _titulo = value ?? ""; Invalidate(); } }
    internal string EstadoVazioDescricao { get => _descricao; set { _descricao = value ?? ""; Invalidate(); } }
    internal Action<Graphics, Rectangle>? EstadoVazioGlifo { get; set; }

    /// <summary>Itens que, clicados, não viram a seleção (a seleção anterior volta).</summary>
    internal Func<object, bool>? CliqueSemSelecao { get; set; }

    /// <summary>Avisado quando o clique fez a lista rolar sozinha (topo antes, topo depois).</summary>
    internal Action<int, int>? AoRolarNoClique { get; set; }

    /// <summary>
    /// Passos is the number of plan steps. The other fields are top-row and selection indexes
    /// before and after the update, with -1 meaning no selection.
    /// </summary>
    internal sealed record Devolucao(int Passos, int TopoAntes, int TopoDepoisDasTrocas, int TopoFinal, int SelecaoAntes, int SelecaoFinal);

    private string _titulo = "", _descricao = "";
    /// <summary>
    /// -1 means nothing was selected. It is written on each mouse-down and is the index
    /// OnSelectedIndexChanged restores.
    /// </summary>
    private int _selecaoAntesDoClique = -1;
    private int _topoAntesDoClique;

    internal CardList()
    {
        // OwnerDrawVariable makes the ListBox raise MeasureItem per item, which is what lets
        // AlturaDoItem give rows different heights.
        DrawMode = DrawMode.OwnerDrawVariable;
        BorderStyle = BorderStyle.None;
        IntegralHeight = false;
        BackColor = ValvotraTheme.Navy;
        ForeColor = ValvotraTheme.Texto;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
    }

    protected override void OnMeasureItem(MeasureItemEventArgs e)
    {
        if (e.Index >= 0 && e.Index < Items.Count)
            e.ItemHeight = Math.Max(1, Math.Min(255, AlturaDoItem?.Invoke(Items[e.Index]) ?? ItemHeight));
        base.OnMeasureItem(e);
    }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        // The background is filled before the index check, so a call with an out-of-range index
        // still clears its area.
        using (var fundo = new SolidBrush(BackColor)) e.Graphics.FillRectangle(fundo, e.Bounds);
        if (e.Index < 0 || e.Index >= Items.Count) return;
        var selecionado = (e.State & DrawItemState.Selected) != 0;
        if (DesenharItem is { } desenhar) desenhar(e.Graphics, Items[e.Index], e.Bounds, selecionado);
        else TextRenderer.DrawText(e.Graphics, Items[e.Index]?.ToString(), Font, e.Bounds, ForeColor,
            TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (Items.Count == 0) DesenharEstadoVazio(e.Graphics);
    }

    // O ListBox só pinta o estado vazio se a mensagem WM_PAINT chegar ao OnPaint; sem itens, pinta-se por cima.
    protected override void WndProc(ref Message m)
    {
        base.WndProc(ref m);
        // Runs after the base has handled the message, so the empty state is drawn over whatever
        // the native control painted. The IsDisposed check avoids creating Graphics on a disposed
        // control.
        if (m.Msg == 0x000F && Items.Count == 0 && !IsDisposed)
        {
            using var g = CreateGraphics();
            DesenharEstadoVazio(g);
        }
    }

    private void DesenharEstadoVazio(Graphics g)
    {
        using (var fundo = new SolidBrush(BackColor)) g.FillRectangle(fundo, ClientRectangle);
        var centro = ClientRectangle.Width / 2;
        // Starts about 70 px above the middle but never above 16: height 400 gives 130, height 100
        // gives -20, raised to 16.
        var y = Math.Max(16, ClientRectangle.Height / 2 - 70);
        if (EstadoVazioGlifo is { } glifo)
        {
            // The glyph gets a 48×48 box centred horizontally; y then advances 60, leaving a 12 px
            // gap before the title.
            glifo(g, new Rectangle(centro - 24, y, 48, 48));
            y += 60;
        }
        if (_titulo.Length > 0)
        {
            using var fonte = ValvotraTheme.Fonte(11f, FontStyle.Bold);
            TextRenderer.DrawText(g, _titulo, fonte, new Rectangle(12, y, ClientRectangle.Width - 24, 26), ValvotraTheme.Texto,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.EndEllipsis);
            y += 28;
        }
        if (_descricao.Length > 0)
        {
            using var fonte = ValvotraTheme.Fonte(9.5f);
            TextRenderer.DrawText(g, _descricao, fonte, new Rectangle(24, y, ClientRectangle.Width - 48, 48), ValvotraTheme.TextoSecundario,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak);
        }
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // The empty state is laid out from ClientRectangle, so a resize must repaint it to keep it
        // centred.
        if (Items.Count == 0) Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        _selecaoAntesDoClique = SelectedIndex;
        _topoAntesDoClique = TopIndex;
        base.OnMouseDown(e);
        // Fires only if the click changed the top row, passing the row before and after.
        if (TopIndex != _topoAntesDoClique) AoRolarNoClique?.Invoke(_topoAntesDoClique, TopIndex);
    }

    protected override void OnSelectedIndexChanged(EventArgs e)
    {
        if (SelectedIndex >= 0 && CliqueSemSelecao is { } semSelecao && semSelecao(Items[SelectedIndex])
            && _selecaoAntesDoClique != SelectedIndex)
        {
            // Setting SelectedIndex re-enters this method, but then the index equals the saved one
            // (or is -1), so base runs once for the restored selection. A saved index past the end
            // clears the selection.
            SelectedIndex = _selecaoAntesDoClique < Items.Count ? _selecaoAntesDoClique : -1;
            return;
        }
        base.OnSelectedIndexChanged(e);
    }

    /// <summary>Repinta só o retângulo do item.</summary>
    internal void RepintarItem(Rectangle area) => Invalidate(area);

    /// <summary>Refaz as alturas (os itens mudaram de tipo) e repinta tudo.</summary>
    internal void RepintarEstrutura()
    {
        // RefreshItems makes the ListBox measure every item again, so the heights from
        // AlturaDoItem are recomputed.
        if (Items.Count > 0 && IsHandleCreated) RefreshItems();
        Invalidate();
    }

    /// <summary>
    /// Leva a lista às linhas novas com o mínimo de mexidas (PlanoDeAtualizacaoDaLista), mantendo o topo e a seleção
    /// quando o item continua lá.
    /// </summary>
    internal Devolucao AtualizarSemReconstruir(IReadOnlyList<object> linhas)
    {
        var antigas = new object[Items.Count];
        Items.CopyTo(antigas, 0);
        var passos = PlanoDeAtualizacaoDaLista.Calcular(antigas, linhas);
        int topoAntes = TopIndex, selecaoAntes = SelectedIndex;
        // The selection is kept as the object, not the index, so it follows the item if the plan
        // moves it.
        var selecionado = SelectedItem;
        // Repainting stays off until EndUpdate in finally, which runs even if a step throws.
        BeginUpdate();
        try
        {
            PlanoDeAtualizacaoDaLista.Aplicar(passos, linhas,
                (i, item) => Items[i] = item!, (i, item) => Items.Insert(i, item!), Items.RemoveAt);
            var topoDepoisDasTrocas = TopIndex;
            // IndexOf gives -1 if the item is gone, clearing the selection; the assignment is
            // skipped when the index is unchanged.
            var novaSelecao = selecionado is null ? -1 : Items.IndexOf(selecionado);
            if (novaSelecao != SelectedIndex) SelectedIndex = novaSelecao;
            // The old top row is restored only if it still exists: with top 40 and 30 rows left,
            // the list keeps the top it chose.
            if (topoAntes < Items.Count) TopIndex = topoAntes;
            return new Devolucao(passos.Count, topoAntes, topoDepoisDasTrocas, TopIndex, selecaoAntes, SelectedIndex);
        }
        finally
        {
            EndUpdate();
        }
    }
}
