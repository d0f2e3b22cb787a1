/*
 * Shows the state of visual search as reported by the Agent, and sends the user's commands to it.
 * A Windows Forms timer calls Atualizar every 700 ms, which asks the Agent for the current state
 * and paints it. Each button goes through Acao, which calls the client, repaints with the state
 * the Agent returns and turns failures into a message in the detail label. Destructive buttons
 * first ask for confirmation through Destrutiva. The remote-thumbnail checkbox sends its new value
 * and raises AoMudarMostrarMiniaturas only with the value the Agent confirms.
 */
using System.IO;
using LorsaNex.Ipc;
using Valvotra.App.Controls;
using Valvotra.Core.Apresentacao;

namespace Valvotra.App.Visual;

/// <summary>
/// O que o produto promete: o modelo de inteligência artificial NÃO vem instalado, envolve um
/// download grande, ocupa disco, e nada do que o usuário tem sai do computador. Isto é dito na
/// tela, não escondido na documentação — e é dito inteiro, incluindo o lado das desvantagens.
/// </summary>
internal sealed partial class PainelDaBuscaVisual : System.Windows.Forms.UserControl
{
    /// <summary>
    /// A factory rather than a held client: every request calls it again, so each action and each
    /// poll uses whatever client it returns at that moment.
    /// </summary>
    private readonly System.Func<AgentClient> _cliente;

    internal const string RotuloDasMiniaturasRemotas = "Mostrar miniaturas nas buscas remotas";
    internal const string TextoDasMiniaturasRemotas =
        "Exibe neste aparelho as miniaturas encontradas em outros dispositivos.";

    /// <summary>
    /// O texto que se lê ANTES de ligar. O usuário dono do aparelho é quem decide sozinho, e
    /// precisa ver o preço antes do clique — não depois dele.
    /// </summary>
    internal const string TextoDoConsentimento =
        "A busca visual encontra fotos pelo que aparece nelas — \"cachorro na praia\" — "
        + "sem depender do nome do arquivo. Depois de ativada, ela participa das pesquisas sozinha.\n\n"
        + "• É um download grande: cerca de 720 MB de modelos, uma única vez.\n"
        + "• Precisa de aproximadamente 1,5 GB livres durante a instalação.\n"
        + "• Todo o processamento é feito NESTE COMPUTADOR.\n"
        + "• Suas fotos, suas pesquisas e os vetores gerados NÃO são enviados para lugar nenhum.\n"
        + "• A busca por nome e por conteúdo continua funcionando normalmente sem este recurso.";

    private readonly System.Windows.Forms.Label _estado = new();
    private readonly System.Windows.Forms.Label _andamento = new();
    private readonly System.Windows.Forms.Label _detalhe = new();
    private readonly System.Windows.Forms.Label _ocupacao = new();
    private readonly System.Windows.Forms.ProgressBar _progresso = new();
    /// <summary>
    /// The caption passed here is set again through Text in the constructor, so the two must be
    /// kept in step when it changes.
    /// </summary>
    private readonly ValvotraButton _ativar = new("Ativar busca visual", PesoDoBotao.Primario);
    private readonly ValvotraButton _cancelarDownload = new("Cancelar", PesoDoBotao.Superficie);
    private readonly ValvotraButton _desativar = new("Desativar", PesoDoBotao.Superficie);
    private readonly ValvotraButton _removerModelos = new("Remover modelos", PesoDoBotao.Fantasma);
    private readonly ValvotraButton _apagarIndice = new("Apagar índice visual", PesoDoBotao.Fantasma);
    /// <summary>
    /// A Windows Forms timer raises Tick on the UI thread, so Atualizar can touch the labels
    /// directly without BeginInvoke.
    /// </summary>
    private readonly System.Windows.Forms.Timer _relogio = new();
    private readonly System.Windows.Forms.CheckBox _miniaturasRemotas = new();
    private readonly System.Windows.Forms.Label _textoMiniaturas = new();

    /// <summary>Avisa o valor de "mostrar miniaturas remotas" confirmado pelo Agent.</summary>
    internal event System.Action<bool>? AoMudarMostrarMiniaturas;

    internal PainelDaBuscaVisual(System.Func<AgentClient> cliente)
    {
        _cliente = cliente;
        Size = new System.Drawing.Size(560, 350);
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
        BackColor = ValvotraTheme.Navy;
        ForeColor = ValvotraTheme.Texto;

        // AutoSize is off, so the consent text wraps inside a fixed 544 by 132 box instead of
        // growing and overlapping the status labels placed from y = 142.
        var sobre = new System.Windows.Forms.Label {
            Text = TextoDoConsentimento,
            Bounds = new System.Drawing.Rectangle(0, 0, 544, 132),
            AutoSize = false,
            ForeColor = ValvotraTheme.TextoSecundario,
        };

        _estado.Bounds = new System.Drawing.Rectangle(0, 142, 544, 20);
        _estado.Font = ValvotraTheme.FonteTitulo(10f, System.Drawing.FontStyle.Bold);
        _estado.ForeColor = ValvotraTheme.Texto;
        _andamento.Bounds = new System.Drawing.Rectangle(0, 164, 544, 18);
        _andamento.ForeColor = ValvotraTheme.Texto;
        _detalhe.Bounds = new System.Drawing.Rectangle(0, 184, 544, 18);
        _detalhe.ForeColor = ValvotraTheme.TextoSecundario;
        _ocupacao.Bounds = new System.Drawing.Rectangle(0, 204, 544, 18);
        _ocupacao.ForeColor = ValvotraTheme.TextoSecundario;
        _progresso.Bounds = new System.Drawing.Rectangle(0, 228, 544, 14);
        _progresso.ForeColor = ValvotraTheme.Ciano;
        _progresso.BackColor = ValvotraTheme.Superficie;
        _progresso.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
        _progresso.Visible = false;

        _ativar.Bounds = new System.Drawing.Rectangle(0, 256, 140, 28);
        _ativar.Text = "Ativar busca visual";
        _ativar.Click += (_, _) => Acao(c => c.VisualAtivar());
        // Cancelar and Desativar share the same slot at x = 148, so at most one of them should be
        // visible at a time; both start hidden, and only Ativar shows at first.
        _cancelarDownload.Bounds = new System.Drawing.Rectangle(148, 256, 90, 28);
        _cancelarDownload.Text = "Cancelar";
        _cancelarDownload.Visible = false;
        _cancelarDownload.Click += (_, _) => Acao(c => c.VisualCancelarDownload());
        _desativar.Bounds = new System.Drawing.Rectangle(148, 256, 90, 28);
        _desativar.Text = "Desativar";
        _desativar.Visible = false;
        _desativar.Click += (_, _) => Acao(c => c.VisualDesativar());
        _removerModelos.Bounds = new System.Drawing.Rectangle(246, 256, 130, 28);
        _removerModelos.Text = "Remover modelos";
        _removerModelos.Visible = false;
        _removerModelos.Click += (_, _) => Destrutiva(
            "Remover os modelos da busca visual?\n\nEles ocupam cerca de 720 MB. A busca visual deixa de funcionar até você baixá-los de novo.\n\nO índice já construído NÃO é apagado.",
            c => c.VisualRemoverModelos());
        _apagarIndice.Bounds = new System.Drawing.Rectangle(384, 256, 140, 28);
        _apagarIndice.Text = "Apagar índice visual";
        _apagarIndice.Visible = false;
        _apagarIndice.Click += (_, _) => Destrutiva(
            "Apagar o índice visual?\n\nTudo o que já foi indexado se perde, e as fotos precisarão ser processadas de novo — o que leva tempo.\n\nOs modelos NÃO são removidos.",
            c => c.VisualApagarIndice());

        _miniaturasRemotas.Bounds = new System.Drawing.Rectangle(0, 292, 544, 22);
        _miniaturasRemotas.Text = RotuloDasMiniaturasRemotas;
        _miniaturasRemotas.ForeColor = ValvotraTheme.Texto;
        _miniaturasRemotas.BackColor = ValvotraTheme.Navy;
        // Starts disabled, so the user cannot toggle it before any state has been painted.
        _miniaturasRemotas.Enabled = false;
        _miniaturasRemotas.Click += (_, _) =>
        {
            // CheckBox toggles Checked before raising Click, so this reads the value the user just
            // chose, not the previous one.
            var mostrar = _miniaturasRemotas.Checked;
            // Um Agent velho responde sem este campo: aí vale o que a caixa já exibia.
            var resposta = Acao(c => c.DefinirMiniaturasRemotas(mostrar));
            // When the call fails or the field is absent, no listener is told, and the box keeps
            // what it shows.
            if (resposta?.MostrarMiniaturasRemotas is { } confirmado)
                AoMudarMostrarMiniaturas?.Invoke(confirmado);
        };
        _textoMiniaturas.Bounds = new System.Drawing.Rectangle(18, 314, 526, 34);
        _textoMiniaturas.AutoSize = false;
        _textoMiniaturas.Text = TextoDasMiniaturasRemotas;
        _textoMiniaturas.ForeColor = ValvotraTheme.TextoSecundario;

        Controls.AddRange(
        [
            sobre, _estado, _andamento, _detalhe, _ocupacao, _progresso,
            _ativar, _cancelarDownload, _desativar, _removerModelos, _apagarIndice,
            _miniaturasRemotas, _textoMiniaturas,
        ]);

        // Polling modesto: é o que mostra progresso ao vivo sem o Agent precisar
        // empurrar nada.
        _relogio.Interval = 700;
        // Each tick does a synchronous Agent call on the UI thread, so a slow Agent delays
        // painting for that tick.
        _relogio.Tick += (_, _) => Atualizar();
        _relogio.Start();
        // Painting once right away keeps the panel from showing blank labels for the first 700 ms.
        Atualizar();
    }

    /// <returns>O novo estado (para o chamador reagir ao que virou) ou <c>null</c> se falhou.</returns>
    private AgentVisualEstadoPayload? Acao(System.Func<AgentClient, AgentVisualEstadoPayload> acao)
    {
        try
        {
            // Whatever the Agent returns, including null, is painted before anything else so the
            // buttons and labels match the new state.
            var novo = acao(_cliente());
            Pintar(novo);
            // Written after Pintar, so this message is the last write to the detail label for a
            // null answer.
            if (novo is null) _detalhe.Text = "Não foi possível concluir. Tente de novo em instantes.";
            return novo;
        }
        catch (System.Exception ex) when (ex is System.IO.IOException or System.InvalidOperationException)
        {
            _detalhe.Text = "O Valvotra Agent não respondeu.";
            return null;
        }
    }

    private void Destrutiva(string pergunta, System.Func<AgentClient, AgentVisualEstadoPayload> acao)
    {
        // Button2 (No) is the default, so pressing Enter cancels instead of removing models or
        // erasing the index.
        var r = System.Windows.Forms.MessageBox.Show(this, pergunta, "Confirmar",
            System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Warning,
            System.Windows.Forms.MessageBoxDefaultButton.Button2);
        // The returned state is not used here; Acao has already painted it.
        if (r == System.Windows.Forms.DialogResult.Yes) Acao(acao);
    }

    internal void Atualizar()
    {
        // A failed poll paints null, the same way a null answer from the Agent would be painted.
        try { Pintar(_cliente().VisualEstado()); }
        catch (System.Exception ex) when (ex is System.IO.IOException or System.InvalidOperationException)
        {
            Pintar(null);
        }
    }

    private static string Bytes(long b) => FormatacaoPtBr.Bytes(b);

    protected override void Dispose(bool disposing)
    {
        // The timer is stopped and disposed only when disposing is true, so no Tick calls the
        // Agent after the control is gone.
        if (disposing) { _relogio.Stop(); _relogio.Dispose(); }
        base.Dispose(disposing);
    }

    /// <summary>
    /// For example, a null value gives "não informado" without calling formatar, while 2048 is
    /// passed to formatar, which may be Bytes.
    /// </summary>
    internal static string ValorOuNaoInformado(long? v, System.Func<long, string> formatar) => v is { } n ? formatar(n) : "não informado";
}
