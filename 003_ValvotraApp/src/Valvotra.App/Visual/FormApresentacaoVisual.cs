/*
 * Shows a fixed-layout dialog that explains Visual Search and its download before activation, and
 * closes with OK only through the "Ativar e baixar" button; every other way out leaves Cancel. The
 * title, description and fact texts are internal, so other code can read the same wording.
 */
namespace Valvotra.App.Visual;

/// <summary>
/// A apresentação da Busca Visual: explica o recurso e o download antes de
/// ativá-lo.
/// </summary>
internal sealed class FormApresentacaoVisual : Form
{
    internal const string Titulo = "Encontre fotos pelo que aparece nelas";
    internal const string Descricao =
        "Com a Busca Visual, você pode pesquisar “cachorro na praia”, “carro vermelho” ou “comida” " +
        "sem depender do nome do arquivo.";

    /// <summary>
    /// Each entry becomes one "•" line in a single label 132 pixels high, so longer or extra
    /// entries may be clipped.
    /// </summary>
    internal static readonly string[] Fatos =
    [
        "Download único de aproximadamente 755 MB.",
        "Requer cerca de 1,5 GB livres durante a instalação.",
        "O processamento é feito inteiramente neste computador.",
        "Suas fotos, suas pesquisas e os vetores gerados não são enviados para lugar nenhum.",
        "Depois da preparação, o recurso participa automaticamente das pesquisas."
    ];

    internal FormApresentacaoVisual()
    {
        Text = "Busca visual";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(560, 328);
        // The bounds below are pixel values at the design DPI; Dpi mode rescales them on other
        // screens.
        AutoScaleMode = AutoScaleMode.Dpi;
        // Closing the dialog from its title bar returns this Cancel, which counts as declining.
        DialogResult = DialogResult.Cancel;

        var titulo = new Label
        {
            Text = Titulo,
            Font = new Font(Font.FontFamily, 13F, FontStyle.Bold),
            Bounds = new Rectangle(24, 24, 512, 28),
            AutoSize = false
        };
        var descricao = new Label
        {
            Text = Descricao,
            Bounds = new Rectangle(24, 58, 512, 44),
            AutoSize = false
        };
        var lista = new Label
        {
            Text = string.Join("\n", Fatos.Select(f => "•  " + f)),
            Bounds = new Rectangle(24, 112, 512, 132),
            AutoSize = false
        };
        var instalar = new Button
        {
            Text = "Ativar e baixar",
            Bounds = new Rectangle(300, 268, 150, 32),
            DialogResult = DialogResult.OK
        };
        var adiar = new Button
        {
            Text = "Agora não",
            Bounds = new Rectangle(458, 268, 78, 32),
            DialogResult = DialogResult.Cancel
        };
        // The OK and Cancel DialogResult values on the two buttons close the modal dialog when
        // either is clicked.
        Controls.AddRange([titulo, descricao, lista, instalar, adiar]);
        AcceptButton = instalar;
        CancelButton = adiar;
        // Focus starts on "Agora não", so pressing Space right after opening declines instead of
        // activating.
        ActiveControl = adiar;
    }
}
