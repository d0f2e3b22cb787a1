/*
 * Provides WinForms screen controls and drawing helpers: a banner panel that shows the text of a
 * remote-use decision next to an optional action button, a static helper that paints a peer-path
 * glyph, a custom-painted checkbox row that shows a name over a path, and a panel with a
 * composited extended window style. The banner receives a DecisaoDoUsoRemoto through Mostrar,
 * which stores its text and action, resizes the height from measured text and places the button. A
 * button click raises PediuAcao with the stored action. The checkbox row tracks hover and pressed
 * flags from mouse events, repaints on each state change and scales its box and spacing by the
 * control's DPI.
 */
using Valvotra.Core.Apresentacao;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Valvotra.Core;
using LorsaNex.Ipc;
using LorsaNex.Par;

namespace Valvotra.App.Controls
{
    /// <summary>
    /// A faixa visível sempre que o uso remoto precisa de uma ação.
    /// Pode ocultar a ação de ver planos e fica oculta quando não há nada a mostrar.
    /// </summary>
    internal sealed class FaixaDoPlano : Panel
    {
        /// <summary>
        /// Minimum and initial height; AjustarAltura never shrinks the banner below it.
        /// </summary>
        private const int AlturaPadrao = 64;

        /// <summary>
        /// When false, a decision whose action is VerPlanos hides the button even though a label
        /// exists; other actions are unaffected.
        /// </summary>
        private readonly bool _mostrarVerPlanos;
        /// <summary>
        /// Action of the decision last passed to Mostrar, so a click reports the action that is
        /// currently on screen.
        /// </summary>
        private AcaoDoUsoRemoto _acaoAtual;

        internal event Action<AcaoDoUsoRemoto> PediuAcao;

        /// <summary>
        /// The initial caption is replaced by Mostrar whenever the action has a label.
        /// </summary>
        private readonly ValvotraButton _acao = new ValvotraButton("Ver planos", PesoDoBotao.Superficie);

        internal FaixaDoPlano(bool mostrarVerPlanos = true)
        {
            _mostrarVerPlanos = mostrarVerPlanos;
            Height = AlturaPadrao;
            BackColor = ValvotraTheme.Navy;
            // Starts hidden; only Mostrar, given a decision that carries text, makes it visible.
            Visible = false;
            DoubleBuffered = true;
            Padding = new Padding(6, 4, 6, 6);
            ResizeRedraw = true;

            _acao.AutoSize = false;
            _acao.Width = 168;
            _acao.Height = 34;
            _acao.Anchor = AnchorStyles.Right | AnchorStyles.Top;
            _acao.Click += (_, _) => PediuAcao?.Invoke(_acaoAtual);
            Controls.Add(_acao);

            // Height is recomputed before the button is placed, because PosicionarBotao centers
            // vertically on the new ClientSize.Height; the Height change inside AjustarAltura
            // raises this event once more.
            SizeChanged += (_, _) => { AjustarAltura(); PosicionarBotao(); };
        }

        private void AjustarAltura()
        {
            // With no text or no width there is nothing to measure, so the current height is kept.
            if (string.IsNullOrEmpty(_texto) || ClientSize.Width <= 0) return;
            // Text width is the client width minus padding, minus the 38 px icon column used in
            // OnPaint, minus a 12 px margin, minus the button and its 12 px gap when shown; e.g.
            // 600 − 12 − 38 − 12 − 180 = 358, with 40 as the floor.
            int largura = Math.Max(40, ClientSize.Width - Padding.Horizontal - 38 - 12 - (_acao.Visible ? _acao.Width + 12 : 0));
            using Font fonte = ValvotraTheme.Fonte(9);
            int altura = TextRenderer.MeasureText(_texto, fonte, new Size(largura, int.MaxValue),
                TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height;
            // Measured height plus vertical padding (10) plus 16 of breathing room, floored at 64;
            // e.g. a 45 px block gives 45 + 10 + 16 = 71.
            int nova = Math.Max(AlturaPadrao, altura + Padding.Vertical + 16);
            // A altura muda apenas quando difere: sem a guarda, o evento
            // se realimentaria a cada passada de posicionamento.
            if (Height != nova) Height = nova;
        }

        /// <summary>
        /// Empty text means nothing is shown; OnPaint and AjustarAltura both return early on it.
        /// </summary>
        private string _texto = string.Empty;
        internal string Texto => _texto;

        internal void Mostrar(DecisaoDoUsoRemoto decisao)
        {
            // Hides on a null decision, on Conectar being true, or on a null Texto, since the
            // property pattern fails for null.
            if (decisao is null || decisao.Conectar || decisao.Texto is not { } texto)
            {
                if (Visible) Visible = false;
                // Clearing the text makes the next decision with text count as changed, so layout
                // is redone when the banner reappears.
                _texto = string.Empty;
                return;
            }
            // A different action alone also forces layout, because it can toggle the button and so
            // change the width left for text.
            bool textoMudou = !string.Equals(_texto, texto, StringComparison.Ordinal) || _acaoAtual != decisao.Acao;
            _texto = texto;
            _acaoAtual = decisao.Acao;
            AccessibleName = texto;
            // A null label means the action has no button.
            string rotulo = PermissaoDoUsoRemoto.RotuloDaAcao(decisao.Acao);
            bool mostrarAcao = rotulo is not null &&
                (_mostrarVerPlanos || decisao.Acao != AcaoDoUsoRemoto.VerPlanos);
            _acao.Visible = mostrarAcao;
            // A hidden button keeps its previous caption.
            if (rotulo is not null) _acao.Text = rotulo;
            // The panel is shown before layout runs, because AjustarAltura and OnPaint read
            // _acao.Visible, which WinForms reports as false while a parent is hidden.
            if (!Visible) Visible = true;
            if (textoMudou)
            {
                AjustarAltura();
                PosicionarBotao();
                Invalidate();
            }
        }

        /// <summary>
        /// Right-aligned 10 px inside the right padding and vertically centered in the padded area;
        /// e.g. 600 wide and 64 high gives x = 600 − 6 − 10 − 168 = 416, y = 4 + (64 − 10 − 34) / 2
        /// = 14, with Max(0) clamping when the banner is too small.
        /// </summary>
        private void PosicionarBotao() => _acao.Location = new Point(
            Math.Max(0, ClientSize.Width - Padding.Right - 10 - _acao.Width),
            Padding.Top + Math.Max(0, (ClientSize.Height - Padding.Vertical - _acao.Height) / 2));

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (string.IsNullOrEmpty(_texto)) return;

            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The rounded background fills the client area inside the padding.
            var faixa = new Rectangle(Padding.Left, Padding.Top,
                ClientSize.Width - Padding.Horizontal,
                ClientSize.Height - Padding.Vertical);

            Color fundo = ValvotraTheme.FundoDoAvisoDoAparelho;
            using (GraphicsPath forma = ValvotraTheme.Arredondado(faixa, 10))
            using (SolidBrush pincel = new SolidBrush(fundo))
                g.FillPath(pincel, forma);

            // A legenda corre da borda até o botão da ação, com folga dos dois lados
            // (a ação fica colada no canto da faixa)
            int fim = _acao.Visible ? _acao.Left - 12 : faixa.Right - 12;

            using Font fonte = ValvotraTheme.Fonte(9);
            // Text starts 38 px in, to the right of the icon at offsets 13 to 28, and is at least
            // 40 px wide.
            var texto = new Rectangle(faixa.X + 38, faixa.Y + 4,
                Math.Max(40, fim - (faixa.X + 38)), faixa.Height - 8);
            // Capped at the box height, so text that is too long ends in an ellipsis instead of
            // overflowing.
            int altura = Math.Min(texto.Height,
                TextRenderer.MeasureText(g, _texto, fonte, texto.Size,
                    TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis).Height);
            // O texto é centralizado em relação à faixa inteira e ocupa a sua
            // altura natural para não ser cortado quando for longo.
            texto = new Rectangle(texto.X, faixa.Y + (faixa.Height - altura) / 2, texto.Width, altura);
            // O referencial acompanha a primeira linha do texto; as demais descem
            // com ele sem perder o alinhamento à esquerda.
            int topo = Math.Max(faixa.Y + 6, texto.Y + 1);
            // The 15×14 icon follows the text top, but never sits higher than 6 px below the
            // banner's top edge.
            var aparelho = new Rectangle(faixa.X + 13, topo, 15, 14);

            // The triangle is filled in the alert color; the stroke and dot below are then drawn
            // in the background color inside it.
            using (SolidBrush pincel = new SolidBrush(ValvotraTheme.AparelhoForaDoAr))
                g.FillPolygon(pincel,
                [
                    new PointF(aparelho.Left + aparelho.Width / 2f, aparelho.Top),
                    new PointF(aparelho.Right, aparelho.Bottom),
                    new PointF(aparelho.Left, aparelho.Bottom)
                ]);
            float cx = aparelho.Left + aparelho.Width / 2f;
            using (Pen traco = new Pen(fundo, 1.7f))
                g.DrawLine(traco, cx, aparelho.Top + 5, cx, aparelho.Top + 9);
            using (SolidBrush pincel = new SolidBrush(fundo))
                g.FillEllipse(pincel, cx - 1f, aparelho.Top + 10.3f, 2f, 2f);

            // Drawn with the same flags and rectangle width that were measured, so the wrapped
            // height matches the centered box.
            TextRenderer.DrawText(g, _texto, fonte, texto, ValvotraTheme.TextoSecundario,
                TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        }
    }

    /// <summary>
    /// Glifos do caminho do par: cada caminho ganha uma forma monocromática
    /// na cor do caminho, para que a leitura não dependa só da cor.
    /// A forma de cada caminho vem de <see cref="SimboloDoCaminho"/>.
    /// </summary>
    internal static class GlifoDoCaminho
    {
        /// <summary>
        /// Desenha a forma do caminho dentro de <paramref name="area"/>.
        /// </summary>
        internal static void Desenhar(Graphics g, Rectangle area, CaminhoDoPar caminho)
        {
            // The color is picked here from the path itself, independently of the shape chosen
            // through SimboloDoCaminho.Forma below.
            Color cor = caminho switch
            {
                CaminhoDoPar.Relayed => ValvotraTheme.Ciano,
                CaminhoDoPar.UseRelayedAddress => Color.FromArgb(230, 170, 60),
                _ => ValvotraTheme.TextoTerciario
            };

            using Pen traco = new Pen(cor, 1.4f);
            using SolidBrush pincel = new SolidBrush(cor);
            // Vertical center shared by the arrow and the dots.
            int meio = area.Top + area.Height / 2;

            switch (SimboloDoCaminho.Forma(caminho))
            {
                case FormaDoCaminho.Seta: // seta com ponta nos dois lados
                    g.DrawLine(traco, area.Left + 2, meio, area.Right - 2, meio);
                    Ponta(g, pincel, area.Left + 2, meio, paraDireita: false);
                    Ponta(g, pincel, area.Right - 2, meio, paraDireita: true);
                    break;
                case FormaDoCaminho.Angulo: // em V com um losango no vértice
                    g.DrawLine(traco, area.Left + 1, area.Bottom - 3, area.Left + area.Width / 2, area.Top + 4);
                    g.DrawLine(traco, area.Left + area.Width / 2, area.Top + 4, area.Right - 1, area.Bottom - 3);
                    // The 6×6 diamond spans Top+1 to Top+7, so its center lands on the V's apex at
                    // Top+4.
                    var vertice = new Rectangle(area.Left + area.Width / 2 - 3, area.Top + 1, 6, 6);
                    g.FillPolygon(pincel,
                    [
                        new Point(vertice.Left + vertice.Width / 2, vertice.Top),
                        new Point(vertice.Right, vertice.Top + vertice.Height / 2),
                        new Point(vertice.Left + vertice.Width / 2, vertice.Bottom),
                        new Point(vertice.Left, vertice.Top + vertice.Height / 2)
                    ]);
                    break;
                default: // demais formas: três pontos no lugar da seta
                    // Three 3 px dots at a 5 px pitch, at Left+1, Left+6 and Left+11, which need
                    // about 14 px of width.
                    for (int i = 0; i < 3; i++) g.FillEllipse(pincel, area.Left + 1 + i * 5, meio - 1, 3, 3);
                    break;
            }
        }

        /// <summary>Ponta triangular da seta.</summary>
        private static void Ponta(Graphics g, Brush pincel, int x, int y, bool paraDireita)
        {
            // The tip sits at (x, y) and the base lies 4 px inward; e.g. at Right−2 the points are
            // (R−2, y), (R−6, y−3) and (R−6, y+3), a head pointing right.
            int tip = paraDireita ? -4 : 4;
            g.FillPolygon(pincel,
            [
                new Point(x, y),
                new Point(x + tip, y - 3),
                new Point(x + tip, y + 3)
            ]);
        }
    }

    /// <summary>
    /// Checkbox drawn entirely in OnPaint: a rounded box, the name on the first line and the path
    /// below it in a smaller font, with a hover and pressed background.
    /// </summary>
    internal sealed class LinhaDeMarcar : CheckBox
    {
        internal LinhaDeMarcar(string nome, string caminho, bool marcada, bool habilitada)
        {
            Caminho = caminho;
            Text = nome;
            // Together with NoPrefix in OnPaint, an ampersand in a name shows literally instead of
            // becoming a mnemonic.
            UseMnemonic = false;
            AccessibleName = nome;
            AccessibleDescription = caminho;
            Checked = marcada;
            Enabled = habilitada;
            FlatStyle = FlatStyle.Flat;
            AutoSize = false;
            BackColor = ValvotraTheme.Navy;
            ForeColor = ValvotraTheme.Texto;
            // The cursor depends only on the enabled flag and is recomputed in OnEnabledChanged.
            Cursor = Valvotra.Core.AssistenteDePastas.AparenciaDaLinha.MostraMao(habilitada) ? Cursors.Hand : Cursors.Default;
            // UserPaint and AllPaintingInWmPaint hand all drawing to OnPaint; the empty
            // OnPaintBackground relies on this.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        internal string Caminho { get; }
        private bool _sobre;
        private bool _pressionada;

        private Font _fonteDoCaminho;
        /// <summary>
        /// Created lazily at 85 % of the current font size, dropped when the font changes and
        /// disposed with the control.
        /// </summary>
        private Font FonteDoCaminho =>
            _fonteDoCaminho ??= new Font(Font.FontFamily, Font.Size * 0.85f, FontStyle.Regular, Font.Unit);

        protected override void OnFontChanged(EventArgs e)
        {
            // The old derived font is released before base raises FontChanged; the next paint
            // builds one from the new font.
            _fonteDoCaminho?.Dispose();
            _fonteDoCaminho = null;
            base.OnFontChanged(e);
        }

        protected override void OnMouseEnter(EventArgs e) { _sobre = true; Invalidate(); base.OnMouseEnter(e); }
        /// <summary>
        /// Leaving also clears the pressed look, so dragging out of the row does not leave it
        /// looking held down.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { _sobre = false; _pressionada = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs mevent)
        {
            // Only the left button shows the pressed look; releasing any button clears it.
            if (mevent.Button == MouseButtons.Left) { _pressionada = true; Invalidate(); }
            base.OnMouseDown(mevent);
        }
        protected override void OnMouseUp(MouseEventArgs mevent) { _pressionada = false; Invalidate(); base.OnMouseUp(mevent); }
        protected override void OnEnabledChanged(EventArgs e)
        {
            Cursor = Valvotra.Core.AssistenteDePastas.AparenciaDaLinha.MostraMao(Enabled) ? Cursors.Hand : Cursors.Default;
            Invalidate();
            base.OnEnabledChanged(e);
        }
        protected override void OnCheckedChanged(EventArgs e) { Invalidate(); base.OnCheckedChanged(e); }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
        /// <summary>
        /// Left empty because OnPaint fills the whole client rectangle itself.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs pevent) { }

        protected override void OnPaint(PaintEventArgs pevent)
        {
            Graphics g = pevent.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // DPI over 96; e.g. 144 DPI gives 1.5, a 27 px box and a 15 px indent.
            float escala = DpiDoControle.De(this) / 96f;

            // Filling with the parent's color lets the rounded corners blend in; Navy is used when
            // there is no parent.
            using (SolidBrush fundoPadrao = new SolidBrush(Parent?.BackColor ?? ValvotraTheme.Navy))
                g.FillRectangle(fundoPadrao, ClientRectangle);

            // One pixel less in each direction keeps the right and bottom edges of the rounded
            // path inside the control.
            var area = new Rectangle(0, 0, Width - 1, Height - 1);
            // Fundo yields Nenhum for no background, Pressionada for SuperficieAlta, and any other
            // value for Superficie.
            var fundo = Valvotra.Core.AssistenteDePastas.AparenciaDaLinha.Fundo(Enabled, _sobre, _pressionada);
            if (fundo != Valvotra.Core.AssistenteDePastas.FundoDaLinha.Nenhum)
            {
                using GraphicsPath fundoArredondado = ValvotraTheme.Arredondado(area, 10);
                using SolidBrush pincel = new SolidBrush(
                    fundo == Valvotra.Core.AssistenteDePastas.FundoDaLinha.Pressionada
                        ? ValvotraTheme.SuperficieAlta : ValvotraTheme.Superficie);
                g.FillPath(pincel, fundoArredondado);
            }
            // The focus ring is inset 1 px with radius 9, so it follows the inside of the
            // radius-10 background.
            if (Focused && ShowFocusCues)
                using (Pen foco = new Pen(ValvotraTheme.Ciano, 1.6f))
                using (GraphicsPath focoArredondado = ValvotraTheme.Arredondado(Rectangle.Inflate(area, -1, -1), 9))
                    g.DrawPath(foco, focoArredondado);

            int tamanhoCaixa = (int)Math.Round(18 * escala);
            int recuo = (int)Math.Round(10 * escala);
            var caixa = new Rectangle(recuo, (Height - tamanhoCaixa) / 2, tamanhoCaixa, tamanhoCaixa);
            // The corner radius scales with DPI but never drops below 3 px.
            int raio = Math.Max(3, (int)Math.Round(4 * escala));
            using (GraphicsPath caixaArredondada = ValvotraTheme.Arredondado(caixa, raio))
            {
                // A checked box is filled (gradient when enabled, flat when disabled), and the
                // check mark is dimmed to match.
                if (Checked)
                {
                    if (Enabled)
                        using (LinearGradientBrush gradiente = ValvotraTheme.Gradiente(caixa))
                            g.FillPath(gradiente, caixaArredondada);
                    else
                        using (SolidBrush desabilitada = new SolidBrush(ValvotraTheme.SuperficieAlta))
                            g.FillPath(desabilitada, caixaArredondada);
                    DesenharVisto(g, caixa, Enabled ? ValvotraTheme.Texto : ValvotraTheme.TextoTerciario, escala);
                }
                else
                {
                    // An unchecked box is only outlined; hovering brightens the outline when
                    // enabled.
                    Color cor = !Enabled
                        ? ValvotraTheme.TextoTerciario
                        : (_sobre ? ValvotraTheme.Texto : ValvotraTheme.TextoSecundario);
                    using Pen moldura = new Pen(cor, 1.5f * escala);
                    g.DrawPath(moldura, caixaArredondada);
                }
            }

            int x = caixa.Right + (int)Math.Round(12 * escala);
            // The right margin mirrors the left indent, and the width never drops below 10 px.
            int largura = Math.Max(10, Width - x - recuo);
            const TextFormatFlags flags =
                TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix |
                TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine;
            const TextFormatFlags medida =
                TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;
            // The sample "Ág" has an accent and a descender, so line heights do not depend on the
            // actual text; e.g. heights of 20 and 17 with a 2 px gap in a 48 px row give topo =
            // (48 − 20 − 2 − 17) / 2 = 4.
            int alturaRotulo = TextRenderer.MeasureText(g, "Ág", Font, Size.Empty, medida).Height;
            int alturaCaminho = TextRenderer.MeasureText(g, "Ág", FonteDoCaminho, Size.Empty, medida).Height;
            int folga = (int)Math.Round(2 * escala);
            int topo = (Height - alturaRotulo - folga - alturaCaminho) / 2;
            TextRenderer.DrawText(g, Text, Font, new Rectangle(x, topo, largura, alturaRotulo),
                Enabled ? ValvotraTheme.Texto : ValvotraTheme.TextoTerciario, flags);
            // PathEllipsis shortens the middle of the path, so its end stays readable.
            TextRenderer.DrawText(g, Caminho, FonteDoCaminho,
                new Rectangle(x, topo + alturaRotulo + folga, largura, alturaCaminho),
                Enabled ? ValvotraTheme.TextoSecundario : ValvotraTheme.TextoTerciario,
                TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.PathEllipsis | TextFormatFlags.SingleLine);
        }

        private static void DesenharVisto(Graphics g, Rectangle caixa, Color cor, float escala)
        {
            using Pen traco = new Pen(cor, 2f * escala) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
            // Points are fractions of the box width, valid for both axes because the box is
            // square; an 18 px box gives (4.3, 9.4), (7.7, 12.6) and (13.9, 5.8) from its corner.
            float s = caixa.Width;
            g.DrawLines(traco, [
                new PointF(caixa.Left + s * .24f, caixa.Top + s * .52f),
                new PointF(caixa.Left + s * .43f, caixa.Top + s * .70f),
                new PointF(caixa.Left + s * .77f, caixa.Top + s * .32f)
            ]);
        }

        protected override void Dispose(bool disposing)
        {
            // The derived font is owned by this control, so it is released here and not left to
            // the base class.
            if (disposing) { _fonteDoCaminho?.Dispose(); _fonteDoCaminho = null; }
            base.Dispose(disposing);
        }
    }

    /// <summary>Painel com WS_EX_COMPOSITED: elimina piscadas ao redimensionar.</summary>
    internal sealed class PainelComposto : Panel
    {
        private const int WsExComposited = 0x02000000;
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // The flag is added to the style read at handle creation, so it applies to each
                // window this panel creates.
                cp.ExStyle = cp.ExStyle | WsExComposited;
                return cp;
            }
        }
    }
}
