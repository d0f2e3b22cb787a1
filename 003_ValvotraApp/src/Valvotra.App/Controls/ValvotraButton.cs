using System.ComponentModel;

namespace Valvotra.App.Controls;

/// <summary>
/// Botão próprio do Valvotra, desenhado sobre o fundo navy por GDI+, em vez do visual de
/// sistema do controle Button do WinForms, que destoa da identidade da aplicação.
/// A ênfase que o leitor percebe — sólido, fantasma, aro ou texto — vem de
/// <see cref="Core.Apresentacao.PaletaDoBotao"/>, puro, para ser verificada sem desenhar.
/// </summary>
internal sealed class ValvotraButton : Button
{
    private bool _sobre;
    private bool _destrutivo;
    private int _selo;

    /// <param name="texto">Rótulo do botão.</param>
    /// <param name="peso">Ênfase visual do botão no painel.</param>
    internal ValvotraButton(string texto, PesoDoBotao peso)
    {
        Text = texto;
        Peso = peso;
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        FlatAppearance.MouseOverBackColor = Color.Transparent;
        FlatAppearance.MouseDownBackColor = Color.Transparent;
        BackColor = Color.Transparent;
        ForeColor = ValvotraTheme.Texto;
        Font = ValvotraTheme.Fonte(9.5f, FontStyle.Bold);
        Cursor = Cursors.Hand;
        Height = 38;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }

    internal PesoDoBotao Peso { get; }

    protected override void OnMouseEnter(EventArgs e)
    {
        _sobre = true;
        Invalidate();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _sobre = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        Invalidate();
        base.OnEnabledChanged(e);
    }

    private static Cursor CursorDe(bool habilitado) => habilitado ? Cursors.Hand : Cursors.Default;

    /// <summary>
    /// Tamanho natural do botão: a largura do texto, somado o espaço que o desenho reserva
    /// ao ícone de lixeira quando o botão é destrutivo e ao selo quando há ocorrência a
    /// citar; a altura tem um mínimo fixo, de leitura de dedo.
    /// </summary>
    public override System.Drawing.Size GetPreferredSize(System.Drawing.Size proposedSize)
    {
        float fator = DpiDoControle.De(this) / 96f;
        Size texto = TextRenderer.MeasureText(Text, Font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPadding);
        int reservaHorizontal = Destrutivo ? (int)Math.Ceiling(21 * fator) : 0;
        if (Selo > 0)
        {
            string rotuloSelo = Selo > 99 ? "99+" : Selo.ToString(global::System.Globalization.CultureInfo.InvariantCulture);
            using Font fonteSelo = ValvotraTheme.Fonte(8.5f, FontStyle.Bold);
            Size tamanhoSelo = TextRenderer.MeasureText(rotuloSelo, fonteSelo, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPadding);
            int asa = Math.Max((int)(16 * fator), tamanhoSelo.Width + (int)(8 * fator));
            reservaHorizontal += asa + (int)(12 * fator);
        }
        int folgaHorizontal = (int)Math.Ceiling(26 * fator);
        int alturaMinima = (int)Math.Ceiling(38 * fator);
        int folgaVertical = (int)Math.Ceiling(16 * fator);
        return new Size(texto.Width + reservaHorizontal + folgaHorizontal, Math.Max(alturaMinima, texto.Height + folgaVertical));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // O cursor de mão é atualizado a cada pintura: liberar um botão não recria o
        // controle, e um cursor validado na criação nunca seria reavaliado depois.
        Cursor = CursorDe(Enabled);
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

        using (var fundo = new SolidBrush(Parent?.BackColor ?? ValvotraTheme.Navy))
            e.Graphics.FillRectangle(fundo, ClientRectangle);

        var area = new Rectangle(0, 0, Width - 1, Height - 1);
        using var caminho = ValvotraTheme.Arredondado(area, 10);
        var pesoVisual = Peso switch
        {
            PesoDoBotao.Primario => Core.Apresentacao.PesoVisual.Primario,
            PesoDoBotao.Superficie => Core.Apresentacao.PesoVisual.Superficie,
            _ => Core.Apresentacao.PesoVisual.Fantasma,
        };
        var paleta = Core.Apresentacao.PaletaDoBotao.De(
            pesoVisual, Enabled, _sobre && Enabled);
        Color textoCor = paleta.Texto switch
        {
            Core.Apresentacao.TomDoTexto.Principal => ValvotraTheme.Texto,
            Core.Apresentacao.TomDoTexto.Secundario => ValvotraTheme.TextoSecundario,
            _ => ValvotraTheme.TextoTerciario,
        };
        if (Destrutivo && Enabled)
            textoCor = ValvotraTheme.Vermelho;

        if (paleta.Gradiente)
        {
            using var gradiente = ValvotraTheme.Gradiente(area);
            e.Graphics.FillPath(gradiente, caminho);
        }
        else if (paleta.Superficie)
        {
            Color superficie = _sobre && Enabled ? ValvotraTheme.SuperficieAlta : ValvotraTheme.Superficie;
            using var pincelSuperficie = new SolidBrush(superficie);
            e.Graphics.FillPath(pincelSuperficie, caminho);
        }

        if (paleta.Borda)
        {
            using var aro = new Pen(ValvotraTheme.Borda);
            e.Graphics.DrawPath(aro, caminho);
        }
        if (Focused)
        {
            using var anel = new Pen(ValvotraTheme.Ciano, 1.6f);
            using var caminhoAnel = ValvotraTheme.Arredondado(Rectangle.Inflate(area, -2, -2), 8);
            e.Graphics.DrawPath(anel, caminhoAnel);
        }

        if (Destrutivo)
        {
            // O conjunto "lixeira + texto" é centralizado como uma unidade — largura =
            // 14 (ícone) + 7 (espaço) + largura do texto — para que a lixeira não fique
            // colada na borda esquerda nem o texto deslocado para a direita.
            Size tamanhoTexto = TextRenderer.MeasureText(e.Graphics, Text, Font);
            int larguraConjunto = 14 + 7 + tamanhoTexto.Width;
            int xInicio = Math.Max(6, (Width - larguraConjunto) / 2);
            DesenharLixeira(e.Graphics,
                new Rectangle(xInicio, (Height - 14) / 2, 14, 14),
                Enabled ? ValvotraTheme.Vermelho : ValvotraTheme.TextoTerciario);
            TextRenderer.DrawText(e.Graphics, Text, Font,
                new Rectangle(xInicio + 14 + 7, 0, Width - xInicio - 14 - 7, Height),
                textoCor, TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.EndEllipsis);
        }
        else
        {
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, textoCor,
                TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter | TextFormatFlags.EndEllipsis);
        }

        if (Selo > 0)
        {
            string rotulo = Selo > 99 ? "99+" : Selo.ToString(global::System.Globalization.CultureInfo.InvariantCulture);
            using Font fonteSelo = ValvotraTheme.Fonte(8.5f, FontStyle.Bold);
            Size tamanhoTexto = TextRenderer.MeasureText(e.Graphics, Text, Font);
            Size tamanhoSelo = TextRenderer.MeasureText(e.Graphics, rotulo, fonteSelo);
            int asa = Math.Max(16, tamanhoSelo.Height);
            int largura = Math.Max(asa, tamanhoSelo.Width + 8);
            // Posicionado após o texto (à sua direita), sem passar da borda direita do botão.
            int x = Math.Min(Width - largura - 6, ((Width + tamanhoTexto.Width) / 2) + 6);
            var faixaDoSelo = new Rectangle(x, (Height - asa) / 2, largura, asa);
            using var caminhoDoSelo = ValvotraTheme.Arredondado(faixaDoSelo, asa / 2);
            using (var fundoDoSelo = new SolidBrush(ValvotraTheme.Vermelho))
                e.Graphics.FillPath(fundoDoSelo, caminhoDoSelo);
            TextRenderer.DrawText(e.Graphics, rotulo, fonteSelo, faixaDoSelo, Color.White,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }

    /// <summary>
    /// Remede o botão: redesenha e, quando <see cref="AutoSize"/> está ligado, refaz o
    /// layout do botão e do contêiner, já que a largura natural de
    /// <see cref="GetPreferredSize"/> conta o selo e o ícone destrutivo.
    /// </summary>
    private void Remedir()
    {
        Invalidate();
        if (AutoSize)
        {
            PerformLayout();
            Parent?.PerformLayout();
        }
    }

    /// <summary>
    /// Botão destrutivo: texto em vermelho enquanto habilitado e ícone de lixeira ao lado
    /// do texto. Padrão falso.
    /// </summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal bool Destrutivo
    {
        get => _destrutivo;
        set { if (_destrutivo != value) { _destrutivo = value; Remedir(); } }
    }

    /// <summary>
    /// Lixeira traçada (tampa + corpo + nervuras), sem preenchimento. Coordenadas em
    /// viewport de 24×24 escaladas para a área do desenho.
    /// </summary>
    private static void DesenharLixeira(Graphics g, Rectangle area, Color cor)
    {
        float k = area.Width / 24f;
        PointF P(float x, float y) => new(area.X + x * k, area.Y + y * k);
        using var traco = new Pen(cor, 1.8f * k) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round, LineJoin = System.Drawing.Drawing2D.LineJoin.Round };
        g.DrawLine(traco, P(4, 7), P(20, 7));
        g.DrawLines(traco, [P(9.5f, 7), P(9.5f, 4), P(14.5f, 4), P(14.5f, 7)]);
        g.DrawLines(traco, [P(6, 7), P(7, 20), P(17, 20), P(18, 7)]);
        g.DrawLine(traco, P(10.5f, 10.5f), P(10.5f, 17));
        g.DrawLine(traco, P(13.5f, 10.5f), P(13.5f, 17));
    }

    /// <summary>
    /// Selo numérico vermelho à direita do texto; acima de 99 mostra "99+", e zero o
    /// oculta.
    /// </summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal int Selo
    {
        get => _selo;
        set { if (_selo != value) { _selo = value; Remedir(); } }
    }
}
