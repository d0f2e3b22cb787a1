/*
 * Shows the active query's folder options as an owner-drawn list of sections and folder rows,
 * narrowed by the text in the search box. Clicking a folder row or pressing Space on it calls the
 * `alternar` callback, and the Limpar button calls `limpar`; the form never changes the choice
 * itself. The caller sends each new `ResultadoDoFiltroDePastas` through `Atualizar`, and `Mostrar`
 * then rebuilds the list while keeping the highlighted folder and the scroll position.
 * `MedirLinha` and `DesenharLinha` share the same width and wrap helpers, so each row is drawn
 * inside the height it was measured for.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Windows.Forms;
using Valvotra.App.Controls;
using Valvotra.Core.Apresentacao;

namespace Valvotra.App;

/// <summary>
/// Janela de escolha das pastas de origem. Ela não devolve um resultado: o
/// que o usuário escolhe é aplicado na hora à consulta ativa e aparece nos
/// resultados ao fundo, sem nenhum botão de Cancelar por cima do trabalho
/// feito. O X e o Esc fecham a janela ficando as escolhas como estão.
/// </summary>
internal sealed class FormFiltroDePastas : Form
{
    /// <summary>
    /// Fixed height of a section header row. Header text sits in the bottom 20 px, which leaves
    /// space above it to separate sections.
    /// </summary>
    private const int AlturaDaSecao = 30;
    private const int AlturaDaLinha = 26;
    /// <summary>
    /// Width kept free at the right edge for the check mark. Both `LarguraDoTexto` and
    /// `DesenharLinha` subtract it, so the text column and the mark column never overlap.
    /// </summary>
    private const int MargemDaMarca = 30;
    /// <summary>
    /// Measuring and drawing use the same flags, so a measured wrap height matches the drawn one.
    /// `NoPrefix` keeps a literal `&amp;` in a folder name from turning into a mnemonic underline.
    /// </summary>
    private const TextFormatFlags Quebra =
        TextFormatFlags.Left | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl;
    /// <summary>
    /// The form creates these three fonts and disposes them in `Dispose`.
    /// </summary>
    private readonly Font _fonteDoNome = ValvotraTheme.Fonte(9.75f);
    private readonly Font _fonteDiscreta = ValvotraTheme.Fonte(8f);
    private readonly Font _fonteDaSecao = ValvotraTheme.Fonte(8f, FontStyle.Bold);
    /// <summary>
    /// Callbacks from the caller. The form only calls them; a new result arrives later through
    /// `Atualizar`.
    /// </summary>
    private readonly Action<PastaDoFiltro> _alternar;
    private readonly Action _limpar;
    private readonly ListBox _lista;
    private readonly Label _parcial;
    private readonly TextBox _busca;
    private readonly Label _nenhuma;
    private readonly ValvotraButton _botaoLimpar;
    /// <summary>
    /// Holds the latest result. `Atualizar` replaces it and `Mostrar` reads it, including when the
    /// search text changes.
    /// </summary>
    private ResultadoDoFiltroDePastas _filtro;

    internal FormFiltroDePastas(
        ResultadoDoFiltroDePastas filtro,
        Action<PastaDoFiltro> alternar,
        Action limpar)
    {
        _alternar = alternar;
        _limpar = limpar;
        // This is set before `Atualizar` runs at the end of the constructor, because `Mostrar`
        // reads it.
        _filtro = filtro;

        Text = "Filtrar por pasta";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96F, 96F);
        BackColor = ValvotraTheme.Navy;
        ForeColor = ValvotraTheme.Texto;
        Font = ValvotraTheme.Fonte();
        ClientSize = new Size(460, 520);
        Padding = new Padding(20, 16, 20, 12);

        Label titulo = new()
        {
            Text = "Filtrar por pasta",
            Font = ValvotraTheme.FonteTitulo(13f, FontStyle.Bold),
            ForeColor = ValvotraTheme.Texto,
            Dock = DockStyle.Top,
            AutoSize = false,
            Height = 34,
        };

        _parcial = new Label
        {
            Text = "ⓘ  O filtro considera os resultados carregados. Pode haver outros arquivos.",
            Font = _fonteDiscreta,
            ForeColor = ValvotraTheme.TextoSecundario,
            Dock = DockStyle.Top,
            AutoSize = false,
            Height = 34,
            Visible = false,
        };

        // Busca dos valores já carregados. Nenhuma consulta nova.
        _busca = new TextBox
        {
            Dock = DockStyle.Fill,
            PlaceholderText = "Buscar pasta",
            AccessibleName = "Buscar pasta",
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = ValvotraTheme.Superficie,
            ForeColor = ValvotraTheme.Texto,
            Font = ValvotraTheme.Fonte(),
        };
        // Each keystroke filters the result that is already loaded again and rebuilds the list.
        _busca.TextChanged += (_, _) => Mostrar();
        // O Enter é aprendido antes de o botão de aceitar o formulário poder
        // interceptá-lo. Sem isso, o Enter seria confirmado e fecharia a
        // janela em vez de chegar à lista.
        _busca.PreviewKeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.IsInputKey = true;
            }
        };
        // O Enter passa o foco à lista: assim o Espaço aplica a pasta em
        // destaque logo em seguida, sem precisar do clique.
        _busca.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter)
            {
                return;
            }
            // `SuppressKeyPress` stops the Enter character from reaching the text box. `_lista` is
            // only assigned further down the constructor, and this handler can only run once the
            // form is built.
            e.SuppressKeyPress = true;
            e.Handled = true;
            _lista?.Focus();
        };

        Panel campo = new()
        {
            Dock = DockStyle.Top,
            Height = 36,
            BackColor = ValvotraTheme.Navy,
            Padding = new Padding(0, 2, 0, 8),
        };
        campo.Controls.Add(_busca);

        _nenhuma = new Label
        {
            Text = "Nenhuma pasta encontrada.",
            Font = ValvotraTheme.Fonte(),
            ForeColor = ValvotraTheme.TextoSecundario,
            BackColor = ValvotraTheme.Navy,
            Dock = DockStyle.Fill,
            AutoSize = false,
            TextAlign = ContentAlignment.TopCenter,
            Padding = new Padding(0, 24, 0, 0),
            Visible = false,
        };

        _lista = new ListBox
        {
            Dock = DockStyle.Fill,
            DrawMode = DrawMode.OwnerDrawVariable,
            BorderStyle = BorderStyle.None,
            BackColor = ValvotraTheme.Navy,
            ForeColor = ValvotraTheme.Texto,
            IntegralHeight = false,
            SelectionMode = SelectionMode.One,
        };
        _lista.MeasureItem += MedirLinha;
        _lista.DrawItem += DesenharLinha;
        _lista.MouseClick += (_, e) =>
        {
            // `IndexFromPoint` returns a negative value for a click below the last row, so those
            // clicks are ignored.
            int indice = _lista.IndexFromPoint(e.Location);
            if (indice >= 0)
            {
                AlternarNaLinha(indice);
            }
        };
        _lista.KeyDown += (_, e) =>
        {
            // Space acts only when a row is selected. `AlternarNaLinha` then ignores section and
            // warning rows.
            if (e.KeyCode == Keys.Space && _lista.SelectedIndex >= 0)
            {
                e.SuppressKeyPress = true;
                AlternarNaLinha(_lista.SelectedIndex);
            }
        };

        FlowLayoutPanel rodape = new()
        {
            Dock = DockStyle.Bottom,
            Height = 48,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            BackColor = ValvotraTheme.Navy,
            Padding = new Padding(0, 10, 0, 0),
        };
        // This button is both `AcceptButton` and `CancelButton` with `DialogResult.OK`, so Enter
        // outside the search box and Esc close the form with the same result.
        ValvotraButton concluido = new("Concluído", PesoDoBotao.Primario)
        {
            Width = 120,
            Height = 32,
            DialogResult = DialogResult.OK,
        };
        _botaoLimpar = new ValvotraButton("Limpar", PesoDoBotao.Fantasma)
        {
            Width = 100,
            Height = 32,
            Margin = new Padding(0, 3, 12, 3),
        };
        // This only calls the callback. The list and this button's enabled state change when the
        // next result is passed to `Atualizar`.
        _botaoLimpar.Click += (_, _) => _limpar();
        rodape.Controls.Add(concluido);
        rodape.Controls.Add(_botaoLimpar);

        AcceptButton = concluido;
        CancelButton = concluido;

        // A control added later is docked first. The title takes the top edge, the footer takes
        // the bottom, then the search field and the note go below the title. `_nenhuma` and
        // `_lista` both fill the rest, and `Mostrar` keeps only one of them visible.
        Controls.Add(_lista);
        Controls.Add(_nenhuma);
        Controls.Add(_parcial);
        Controls.Add(campo);
        Controls.Add(rodape);
        Controls.Add(titulo);

        // Fills the list before the form is shown. Focus on the list lets the arrow keys and Space
        // work right away.
        Atualizar(filtro);
        ActiveControl = _lista;
    }

    /// <summary>
    /// Recebe a escolha vigente a cada mudança, sem trocar o que o usuário
    /// já digitou na busca: a janela é única e fica aberta o tempo todo.
    /// </summary>
    internal void Atualizar(ResultadoDoFiltroDePastas filtro)
    {
        _filtro = filtro;
        Mostrar();
    }

    private void Mostrar()
    {
        ResultadoDoFiltroDePastas filtro = _filtro;
        IReadOnlyList<SecaoDoFiltroDePastas> opcoes =
            FiltroDePastas.BuscarNaFolha(filtro.Opcoes, _busca.Text);

        // O clique aplica a escolha e a lista volta a ser montada do zero a
        // cada mudança: a rolagem e a linha destacada são preservadas.
        string? destacada = (_lista.SelectedItem as Linha)?.Pasta?.Pasta.Chave;
        int rolagem = _lista.TopIndex;

        // `BeginUpdate` stops the list from repainting through the clear and refill below.
        _lista.BeginUpdate();
        _lista.Items.Clear();
        int posicaoDeDestaque = -1;
        foreach (SecaoDoFiltroDePastas secao in opcoes)
        {
            // A section header row has a name and no folder.
            _lista.Items.Add(new Linha(secao.Nome, null));
            // O aviso fica na seção, antes das próprias pastas.
            if (secao.Ambigua)
            {
                _lista.Items.Add(new Linha(null, null,
                    "Algumas pastas podem reunir mais de uma pasta autorizada com o mesmo nome."));
            }
            foreach (OpcaoDePasta opcao in secao.Pastas)
            {
                int indice = _lista.Items.Add(new Linha(null, opcao));
                if (destacada is not null
                    && string.Equals(opcao.Pasta.Chave, destacada, StringComparison.Ordinal))
                {
                    posicaoDeDestaque = indice;
                }
            }
        }
        // If the remembered folder no longer passes the search, nothing is selected.
        if (posicaoDeDestaque >= 0)
        {
            _lista.SelectedIndex = posicaoDeDestaque;
        }
        // The old scroll position is restored only while it is still in range. For example, a
        // `TopIndex` of 12 is dropped when only 5 rows remain.
        if (rolagem < _lista.Items.Count)
        {
            _lista.TopIndex = rolagem;
        }
        _lista.EndUpdate();

        // With no section left after the search, the list is hidden and the "no folder found"
        // label is shown in its place.
        bool vazia = opcoes.Count == 0;
        _nenhuma.Visible = vazia;
        _lista.Visible = !vazia;
        _parcial.Visible = filtro.Parcial;
        _botaoLimpar.Enabled = filtro.Ativo;
    }

    private void AlternarNaLinha(int indice)
    {
        // The pattern matches only rows that carry a folder, so headers and warnings do nothing.
        if (_lista.Items[indice] is Linha { Pasta: { } opcao })
        {
            _alternar(opcao.Pasta);
        }
    }

    /// <summary>
    /// Altura de cada linha conforme a coluna do campo, para que os caminhos
    /// longos quebrem em mais de uma linha em vez de serem cortados.
    /// </summary>
    private void MedirLinha(object? sender, MeasureItemEventArgs e)
    {
        if (e.Index < 0 || e.Index >= _lista.Items.Count)
        {
            return;
        }
        if (_lista.Items[e.Index] is not Linha { Pasta: { } opcao })
        {
            // A warning row is wrapped to the list width minus 8 (at least 80) plus 6 px, capped
            // at 255. A section header always gets `AlturaDaSecao`.
            e.ItemHeight = _lista.Items[e.Index] is Linha { Aviso: { } aviso }
                ? Math.Min(255, AlturaQuebrada(aviso, _fonteDiscreta, Math.Max(80, _lista.ClientSize.Width - 8)) + 6)
                : AlturaDaSecao;
            return;
        }
        // For example, a list 420 px wide whose count is 14 px wide reserves 18 px for the number,
        // leaving a 350 px text column. The name gets at least 24 px plus 4, and the parent path
        // adds its own wrapped height.
        int colunaDoTexto = LarguraDoTexto(opcao);
        int altura = Math.Max(24, AlturaQuebrada(opcao.Pasta.Nome, _fonteDoNome, colunaDoTexto)) + 4;
        if (opcao.Pasta.PastaMae is { } mae)
        {
            altura += AlturaQuebrada(mae, _fonteDiscreta, colunaDoTexto);
        }
        // 255 é o teto do que o .NET aceita como altura de um item, mesmo
        // com IntegralHeight falso.
        e.ItemHeight = Math.Min(255, altura + 6);
    }

    private int LarguraDoTexto(OpcaoDePasta opcao)
    {
        // The space for the count depends on how many digits it has, measured in the same font the
        // count is drawn with.
        int reservaDoNumero = TextRenderer.MeasureText(
            opcao.Contagem.ToString(System.Globalization.CultureInfo.InvariantCulture),
            _fonteDoNome).Width + 4;
        // The 6 px left margin, the check mark margin, the number reserve and a 16 px gap are
        // subtracted, with a floor of 80 px.
        return Math.Max(80, _lista.ClientSize.Width - 6 - MargemDaMarca - reservaDoNumero - 16);
    }

    private static int AlturaQuebrada(string texto, Font fonte, int largura) =>
        TextRenderer.MeasureText(texto, fonte, new Size(largura, int.MaxValue), Quebra).Height;

    private void DesenharLinha(object? sender, DrawItemEventArgs e)
    {
        if (e.Index < 0 || e.Index >= _lista.Items.Count)
        {
            return;
        }
        Graphics grafico = e.Graphics;
        Rectangle area = e.Bounds;
        Linha linha = (Linha)_lista.Items[e.Index];

        // Only folder rows show the selection color. A selected header or warning keeps the plain
        // background.
        using (SolidBrush fundo = new((e.State & DrawItemState.Selected) != 0 && linha.Pasta is not null
            ? ValvotraTheme.FundoSelecao
            : ValvotraTheme.Navy))
        {
            grafico.FillRectangle(fundo, area);
        }

        if (linha.Aviso is { } aviso)
        {
            // Mesma margem do cabeçalho de seção.
            TextRenderer.DrawText(
                grafico, aviso, _fonteDiscreta,
                new Rectangle(area.X + 2, area.Y + 2, Math.Max(80, _lista.ClientSize.Width - 8), area.Height - 4),
                ValvotraTheme.TextoSecundario, Quebra);
            return;
        }

        if (linha.Pasta is null)
        {
            // The header is drawn in capitals on one line, and `EndEllipsis` cuts off a name that
            // is too long.
            TextRenderer.DrawText(
                grafico,
                (linha.Secao ?? "").ToUpperInvariant(),
                _fonteDaSecao,
                new Rectangle(area.X + 2, area.Bottom - 20, area.Width - 4, 18),
                ValvotraTheme.TextoTerciario,
                TextFormatFlags.EndEllipsis);
            return;
        }

        OpcaoDePasta opcao = linha.Pasta;
        // The mark column is 24 px wide and sits at the right edge, inside the space kept free by
        // `MargemDaMarca`.
        Rectangle coluraDaMarca = new(area.Right - MargemDaMarca, area.Y + 4, 24, 22);
        if (opcao.Escolhida)
        {
            TextRenderer.DrawText(
                grafico, "✓", _fonteDoNome, coluraDaMarca, ValvotraTheme.Ciano,
                TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
        }

        string numero = opcao.Contagem.ToString(System.Globalization.CultureInfo.InvariantCulture);
        Size tamanhoDoNumero = TextRenderer.MeasureText(numero, _fonteDoNome);
        // The count sits 8 px to the left of the mark column and is right-aligned, so counts of
        // different lengths end at the same edge.
        Rectangle colunaDoNumero = new(coluraDaMarca.Left - tamanhoDoNumero.Width - 8, area.Y + 4, tamanhoDoNumero.Width + 4, 22);
        TextRenderer.DrawText(
            grafico, numero, _fonteDoNome, colunaDoNumero, ValvotraTheme.TextoSecundario,
            TextFormatFlags.Right | TextFormatFlags.VerticalCenter);

        // This is the same column width `MedirLinha` used, so the name and parent path wrap to the
        // same lines that set the row height.
        int colunaDoTexto = LarguraDoTexto(opcao);
        int esquerdaDoTexto = area.X + 6;
        int topDoTexto = area.Y + 4;
        // Short names are centered vertically in at least 24 px, the same minimum the row height
        // was measured with.
        int alturaDoNome = Math.Max(24, AlturaQuebrada(opcao.Pasta.Nome, _fonteDoNome, colunaDoTexto));
        TextRenderer.DrawText(
            grafico, opcao.Pasta.Nome, _fonteDoNome,
            new Rectangle(esquerdaDoTexto, topDoTexto, colunaDoTexto, alturaDoNome),
            ValvotraTheme.Texto, Quebra | TextFormatFlags.VerticalCenter);
        topDoTexto += alturaDoNome;
        if (opcao.Pasta.PastaMae is { } mae)
        {
            int alturaDaMae = AlturaQuebrada(mae, _fonteDiscreta, colunaDoTexto);
            TextRenderer.DrawText(
                grafico, mae, _fonteDiscreta,
                new Rectangle(esquerdaDoTexto, topDoTexto, colunaDoTexto, alturaDaMae),
                ValvotraTheme.TextoSecundario, Quebra);
            topDoTexto += alturaDaMae;
        }
    }

    protected override void Dispose(bool disposing)
    {
        // The fonts are disposed after `base.Dispose` has disposed the child controls. One of
        // those controls, `_parcial`, uses `_fonteDiscreta`.
        base.Dispose(disposing);
        if (disposing)
        {
            _fonteDoNome.Dispose();
            _fonteDiscreta.Dispose();
            _fonteDaSecao.Dispose();
        }
    }

    /// <summary>
    /// Uma linha do catálogo: o título de uma seção, um aviso ou uma pasta.
    /// </summary>
    private sealed record Linha(string? Secao, OpcaoDePasta? Pasta, string? Aviso = null);
}
