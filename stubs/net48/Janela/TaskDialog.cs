// Substituto do TaskDialog do WinForms (System.Windows.Forms.TaskDialog, .NET 5+): o .NET Framework 4.8 e o Mono não o têm.
// Só no build net48 da janela (003). Uma caixa modal com título, chamada, texto, ícone e os botões da página;
// ShowDialog devolve o botão clicado, ou TaskDialogButton.Cancel quando a caixa fecha sem botão (Esc, o X).
using System.Drawing;

namespace System.Windows.Forms;

internal sealed class TaskDialogButton
{
    public TaskDialogButton(string? text, bool enabled = true, bool allowCloseDialog = true)
    {
        Text = text ?? "";
        Enabled = enabled;
        AllowCloseDialog = allowCloseDialog;
    }

    public string Text { get; set; }
    public bool Enabled { get; set; }
    public bool AllowCloseDialog { get; set; }

    /// <summary>
    /// A fixed Portuguese text and one shared instance, unlike WinForms, where the standard Cancel
    /// button takes its text from the system; ShowDialog finds this button by reference to bind
    /// Esc.
    /// </summary>
    public static TaskDialogButton Cancel { get; } = new("Cancelar");
}

internal sealed class TaskDialogButtonCollection : System.Collections.ObjectModel.Collection<TaskDialogButton>
{
}

internal sealed class TaskDialogIcon
{
    private TaskDialogIcon(Icon icone) => Icone = icone;

    internal Icon Icone { get; }

    public static TaskDialogIcon Information { get; } = new(SystemIcons.Information);
    public static TaskDialogIcon Warning { get; } = new(SystemIcons.Warning);
}

internal enum TaskDialogStartupLocation
{
    CenterScreen,
    CenterOwner,
}

internal sealed class TaskDialogPage
{
    public string? Caption { get; set; }
    public string? Heading { get; set; }
    public string? Text { get; set; }
    public TaskDialogIcon? Icon { get; set; }
    public bool AllowCancel { get; set; }
    public TaskDialogButtonCollection Buttons { get; set; } = new();
    public TaskDialogButton? DefaultButton { get; set; }
}

internal static class TaskDialog
{
    public static TaskDialogButton ShowDialog(IWin32Window owner, TaskDialogPage page,
        TaskDialogStartupLocation startupLocation = TaskDialogStartupLocation.CenterOwner)
    {
        TaskDialogButton? clicado = null;
        // Unlike WinForms, which shows the native Windows task dialog, this stub builds an
        // ordinary Form from labels and buttons, so its look and sizing differ from the real one.
        using var caixa = new Form
        {
            Text = page.Caption ?? "",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            StartPosition = startupLocation == TaskDialogStartupLocation.CenterOwner
                ? FormStartPosition.CenterParent
                : FormStartPosition.CenterScreen,
            Padding = new Padding(12),
        };
        var grade = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Dock = DockStyle.Fill };
        if (page.Icon is { } icone)
            grade.Controls.Add(new PictureBox { Image = icone.Icone.ToBitmap(), SizeMode = PictureBoxSizeMode.AutoSize, Margin = new Padding(0, 0, 12, 0) }, 0, 0);
        var textos = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        if (!string.IsNullOrEmpty(page.Heading))
            textos.Controls.Add(new Label { Text = page.Heading, AutoSize = true, MaximumSize = new Size(420, 0), Font = new Font(caixa.Font.FontFamily, caixa.Font.Size * 1.25f, FontStyle.Bold) });
        if (!string.IsNullOrEmpty(page.Text))
            textos.Controls.Add(new Label { Text = page.Text, AutoSize = true, MaximumSize = new Size(420, 0), Margin = new Padding(0, 8, 0, 0) });
        grade.Controls.Add(textos, 1, 0);
        var botoes = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, Margin = new Padding(0, 12, 0, 0) };
        // Como no TaskDialog: os botões da coleção na ordem dada, da esquerda para a direita.
        foreach (var botao in page.Buttons.Reverse())
        {
            var b = new Button { Text = botao.Text, Enabled = botao.Enabled, AutoSize = true };
            b.Click += delegate
            {
                clicado = botao;
                if (botao.AllowCloseDialog)
                    caixa.Close();
            };
            botoes.Controls.Add(b);
            if (ReferenceEquals(botao, page.DefaultButton))
                caixa.AcceptButton = b;
            if (ReferenceEquals(botao, TaskDialogButton.Cancel))
                caixa.CancelButton = b;
        }
        grade.Controls.Add(botoes, 0, 1);
        grade.SetColumnSpan(botoes, 2);
        caixa.Controls.Add(grade);
        // Sem AllowCancel, o X e o Esc não fecham a caixa: só um botão fecha.
        caixa.ControlBox = page.AllowCancel;
        caixa.FormClosing += (_, e) =>
        {
            if (clicado is null && !page.AllowCancel && e.CloseReason == CloseReason.UserClosing)
                e.Cancel = true;
        };
        caixa.ShowDialog(owner);
        return clicado ?? TaskDialogButton.Cancel;
    }
}
