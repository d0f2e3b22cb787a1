using LorsaNex.Ipc;
using Valvotra.Core.Tutorial;

namespace Valvotra.App;

internal sealed partial class MainForm
{
    /// <summary>Quanto tempo, desde a última resposta do agente, o rodapé ainda diz que ele está iniciando.</summary>
    private static readonly TimeSpan EsperaDePartida = TimeSpan.FromSeconds(20);

    /// <summary>A chave da continuação ("carregar mais") dos arquivos deste computador na lista de resultados.</summary>
    private const string ChaveDosArquivosLocais = "local-arquivos";

    /// <summary>Na primeira resposta do agente, o selo do botão Recebidos com os ainda não vistos.</summary>
    private void CarregarRecebidosUmaVez()
    {
        if (_recebidosCarregados)
        {
            return;
        }
        _recebidosCarregados = true;
        _ = Task.Run(() => _service.Cliente().ArquivosRecebidos()).ContinueWith(t =>
        {
            if (IsDisposed || !IsHandleCreated) return;
            int? naoVistos = t.Status == TaskStatus.RanToCompletion ? t.Result?.NaoVisualizados : null;
            if (t.Status != TaskStatus.RanToCompletion || t.Result is null)
            {
                _recebidosCarregados = false;   // o agente não respondeu: tenta na próxima resposta
                return;
            }
            BeginInvoke(() => AtualizarBadgeDosRecebidos(naoVistos));
        }, TaskScheduler.Default);
    }

    /// <summary>O atalho do tutorial no rodapé ("Como usar o Valvotra").</summary>
    private void MontarAjuda()
    {
        var ajuda = new LinkLabel
        {
            Text = AtalhoDoTutorial.Texto,
            LinkColor = ValvotraTheme.TextoSecundario,
            ActiveLinkColor = Color.White,
            BackColor = ValvotraTheme.Superficie,
            Dock = DockStyle.Right,
            Width = 150,
            TextAlign = ContentAlignment.MiddleCenter,
            Font = ValvotraTheme.Fonte(8.25f),
        };
        ajuda.LinkClicked += (_, _) => IniciarTutorial(false);
        _rodape.Controls.Add(ajuda);
    }
}
