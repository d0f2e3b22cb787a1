using LorsaNex.Ipc;
using Valvotra.Core.Apresentacao;
using Valvotra.Core.Visual;

namespace Valvotra.App.Visual;

// A outra metade do painel: o estado que o Agent respondeu, escrito na tela.
internal sealed partial class PainelDaBuscaVisual
{
    /// <summary>
    /// Mostra o estado da busca visual: a frase do estado, o andamento do download ou da preparação das fotos, o
    /// motivo quando há, o disco ocupado e só os botões que cabem. Sem resposta (nulo), diz que o Agent não
    /// respondeu e desliga tudo.
    /// </summary>
    private void Pintar(AgentVisualEstadoPayload? e)
    {
        if (e is null)
        {
            _estado.Text = "Busca visual: indisponível";
            _andamento.Text = "";
            _detalhe.Text = "O Valvotra Agent não respondeu.";
            _ocupacao.Text = "";
            _progresso.Visible = false;
            // With no response, Ativar stays in place but disabled.
            _ativar.Visible = true;
            _ativar.Enabled = false;
            _cancelarDownload.Visible = _desativar.Visible = _removerModelos.Visible = _apagarIndice.Visible = false;
            _miniaturasRemotas.Enabled = false;
            return;
        }

        // Integer percent capped at 100, for example 1 of 3 bytes gives 33. With no known total it
        // is null.
        int? percentual = e.BytesTotais > 0 ? (int)Math.Min(100, e.BytesBaixados * 100 / e.BytesTotais) : null;
        _estado.Text = "Busca visual: " + AtivacaoVisual.Situacao(e.Estado, e.Ativado, e.ModelosProntos, e.Indexando, e.Indexadas, percentual);

        bool instalando = ApresentacaoDaBuscaVisual.EstaInstalando(e.Estado);
        if (instalando && e.BytesTotais > 0)
            _andamento.Text = Bytes(e.BytesBaixados) + " de " + Bytes(e.BytesTotais);
        else if (e.Indexando || e.TotalDescoberto > 0)
            _andamento.Text = FormatacaoPtBr.Inteiro(e.Indexadas) + " foto(s) preparada(s)"
                + (e.TotalDescoberto > 0 ? " de " + FormatacaoPtBr.Inteiro(e.TotalDescoberto) : "");
        else
            _andamento.Text = "";
        _detalhe.Text = e.Motivo ?? "";
        _ocupacao.Text = e.BytesTotal is { } total && total > 0
            ? "Ocupa " + Bytes(total) + " neste computador."
            : "";

        // The bar shows only while installing with a known total.
        _progresso.Visible = instalando && percentual is not null;
        // The value is clamped to the bar's range because ProgressBar.Value throws outside
        // Minimum..Maximum.
        if (percentual is { } p) _progresso.Value = Math.Max(_progresso.Minimum, Math.Min(_progresso.Maximum, p));

        _ativar.Text = AtivacaoVisual.RotuloDoBotao(e.Estado, e.Ativado, e.ModelosProntos);
        _ativar.Enabled = true;
        // During installation Ativar is hidden. Otherwise it shows while the feature is off, the
        // models are missing, or the error is recoverable.
        _ativar.Visible = !instalando && (!e.Ativado || !e.ModelosProntos || e.Estado == "erro-recuperavel");
        _cancelarDownload.Visible = instalando;
        // Desativar shares Cancelar's position, and instalando keeps the two from showing
        // together.
        _desativar.Visible = e.Ativado && !instalando && !_ativar.Visible;
        _removerModelos.Visible = e.ModelosProntos && !instalando;
        _apagarIndice.Visible = e.Indexadas > 0 && !instalando;

        // A null supported flag counts as supported. The box is enabled only when the agent
        // reports a value to show.
        _miniaturasRemotas.Enabled = e.MiniaturasRemotasSuportadas != false && e.MostrarMiniaturasRemotas is not null;
        if (e.MostrarMiniaturasRemotas is { } mostrar) _miniaturasRemotas.Checked = mostrar;
    }
}
