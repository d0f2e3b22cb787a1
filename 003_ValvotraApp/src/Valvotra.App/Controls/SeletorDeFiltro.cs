/*
 * Builds one clickable label per content filter in the order of Opcoes, then an Explorar label,
 * all in one row that does not wrap. Clicking a filter label sets Selecionado, recolours the
 * labels and raises FiltroMudou; clicking the one already selected does nothing. The Explorar
 * label keeps its own colour and only raises ExplorarPedido.
 */
using LorsaNex.Relay;

namespace Valvotra.App.Controls;

/// <summary>
/// Os filtros da busca lado a lado (Tudo, Documentos, Imagens, Vídeos, Áudio) e, no fim, o atalho para o Explorar.
/// </summary>
internal sealed class SeletorDeFiltro : FlowLayoutPanel
{
    /// <summary>
    /// The order here is the order on screen.
    /// </summary>
    private static readonly (FiltroDeConteudo Filtro, string Rotulo)[] Opcoes =
    [
        (FiltroDeConteudo.Todos, "Tudo"),
        (FiltroDeConteudo.Documentos, "Documentos"),
        (FiltroDeConteudo.Imagens, "Imagens"),
        (FiltroDeConteudo.Videos, "Vídeos"),
        (FiltroDeConteudo.Audio, "Áudio"),
    ];

    /// <summary>
    /// Only the filter labels are kept here, so Pintar never recolours the Explorar label.
    /// </summary>
    private readonly List<(FiltroDeConteudo Filtro, Label Rotulo)> _rotulos = new();

    internal event EventHandler? FiltroMudou;
    internal event EventHandler? ExplorarPedido;

    internal FiltroDeConteudo Selecionado { get; private set; } = FiltroDeConteudo.Todos;

    internal SeletorDeFiltro()
    {
        Height = 30;
        WrapContents = false;
        BackColor = ValvotraTheme.Navy;
        Padding = new Padding(0);
        foreach (var (filtro, rotulo) in Opcoes)
        {
            var label = NovoRotulo(rotulo);
            label.Click += (_, _) => Escolher(filtro);
            _rotulos.Add((filtro, label));
            Controls.Add(label);
        }
        var explorar = NovoRotulo("Explorar ›");
        explorar.ForeColor = ValvotraTheme.Ciano;
        explorar.Click += (_, _) => ExplorarPedido?.Invoke(this, EventArgs.Empty);
        Controls.Add(explorar);
        Pintar();
    }

    private static Label NovoRotulo(string texto) => new()
    {
        Text = texto,
        AutoSize = true,
        Cursor = Cursors.Hand,
        Font = ValvotraTheme.Fonte(9.5f),
        Padding = new Padding(8, 5, 8, 5),
        Margin = new Padding(0, 0, 6, 0),
    };

    private void Escolher(FiltroDeConteudo filtro)
    {
        // Clicking the current filter neither repaints nor raises FiltroMudou.
        if (filtro == Selecionado) return;
        Selecionado = filtro;
        Pintar();
        // Raised after recolouring, so handlers already read the new Selecionado.
        FiltroMudou?.Invoke(this, EventArgs.Empty);
    }

    private void Pintar()
    {
        foreach (var (filtro, rotulo) in _rotulos)
        {
            var marcado = filtro == Selecionado;
            rotulo.BackColor = marcado ? ValvotraTheme.FundoSelecao : ValvotraTheme.Navy;
            rotulo.ForeColor = marcado ? ValvotraTheme.Texto : ValvotraTheme.TextoSecundario;
        }
    }
}
