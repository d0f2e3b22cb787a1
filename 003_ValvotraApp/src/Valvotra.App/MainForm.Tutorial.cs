using Valvotra.App.Tutorial;
using Valvotra.App.Visual;
using Valvotra.Core.Tutorial;

namespace Valvotra.App;

internal sealed partial class MainForm
{
    /// <summary>
    /// Abre o tutorial sobre a janela. Sozinho (<paramref name="automatico"/>) só quando a marca pede
    /// (<see cref="RegraDoTutorial.ApresentaSozinho"/>); pelo menu, sempre que a regra deixa. No fim a marca muda como
    /// <see cref="RegraDoTutorial.AoEncerrar"/> manda e é gravada.
    /// </summary>
    internal void IniciarTutorial(bool automatico)
    {
        if (_assistente is not null || _tour is not null || IsDisposed || !IsHandleCreated)
        {
            return;
        }
        var pode = automatico
            ? RegraDoTutorial.ApresentaSozinho(_marcaDoTutorial, _janelaPronta)
            : RegraDoTutorial.ApresentaManualmente(_marcaDoTutorial);
        if (!pode)
        {
            return;
        }
        if (WindowState == FormWindowState.Minimized)
        {
            WindowState = FormWindowState.Normal;
        }
        using var tour = new TourDoValvotra(this, AlvoDoTutorial);
        _tour = tour;
        DiarioDaJanela.Escrever(
            "TUTORIAL aberto (" + (automatico ? "sozinho" : "pelo menu") + ") · marca=" + RegraDoTutorial.Texto(_marcaDoTutorial));
        try
        {
            tour.ShowDialog(this);
        }
        finally
        {
            _tour = null;
        }
        var marcaNova = RegraDoTutorial.AoEncerrar(_marcaDoTutorial, automatico, tour.Fim);
        var gravou = false;
        if (marcaNova.HasValue)
        {
            _marcaDoTutorial = marcaNova.Value;
            gravou = _discoDoTutorial.Gravar(marcaNova.Value);
        }
        DiarioDaJanela.Escrever(
            $"TUTORIAL encerrado: {tour.Fim} no passo {tour.Indice + 1} · marca={RegraDoTutorial.Texto(_marcaDoTutorial)}"
            + (marcaNova is null ? " (sem mudança)" : gravou ? " (gravada)" : " (NÃO GRAVOU)"));
    }

    /// <summary>O controle que cada passo do tutorial sinaliza; nenhum para os passos sem alvo na tela.</summary>
    private Control? AlvoDoTutorial(AlvoDoPasso alvo) => alvo switch
    {
        AlvoDoPasso.AdicionarPasta => _add,
        AlvoDoPasso.Indexacao or AlvoDoPasso.Privacidade => _rodape,
        AlvoDoPasso.Autorizacao => _botaoAutorizacao,
        AlvoDoPasso.Aparelhos => _faixaDeAparelhos,
        AlvoDoPasso.Busca => _busca,
        AlvoDoPasso.Explorar => _botaoExplorar,
        _ => null,
    };
}
