namespace Valvotra.App;

// A outra metade do Explorar: o que os botões e o menu do item permitem com a escolha atual.
internal sealed partial class FormExplorar
{
    /// <summary>
    /// Liga cada ação conforme a escolha: abrir pede uma linha só; obter vale para arquivos de outro aparelho e
    /// enviar, para arquivos deste computador; imprimir, um arquivo só; favorito, arquivos com chave. Sob restrição
    /// do plano nada se faz com os itens. "Carregar mais" só aparece quando há mais e nada está carregando.
    /// </summary>
    private void AtualizarBotoes()
    {
        // linhas counts every selected row, folder and type rows included, while arquivos keeps
        // only files. Printing needs both to be one, so a lone folder row never enables it.
        var linhas = _lista.SelectedItems.Count;
        var arquivos = Selecionados().Where(i => i.EhArquivo).ToList();
        var livre = _restricao is null;

        _abrir.Enabled = livre && linhas == 1;
        _obter.Enabled = livre && _alvo is not null && arquivos.Count > 0;
        _obter.Visible = _alvo is not null;
        _enviar.Enabled = livre && _alvo is null && arquivos.Count > 0;
        _enviar.Visible = _alvo is null;
        _imprimir.Enabled = livre && linhas == 1 && arquivos.Count == 1;
        var favoritaveis = arquivos.Where(i => i.Chave is not null).ToList();
        _favorito.Enabled = livre && favoritaveis.Count > 0;
        _favorito.Text = favoritaveis.Count > 0 && favoritaveis.All(i => i.Favorito == true) ? "★ Favorito" : "☆ Favorito";

        _carregarMais.Visible = livre && _haMais;
        // Visibility and enabling are separate. The button stays visible but disabled while a load
        // runs, and it is hidden entirely under a plan restriction.
        _carregarMais.Enabled = _haMais && _carregamentos == 0;
    }

    /// <summary>
    /// O menu do item abre só sobre uma escolha e com as mesmas regras dos botões; responde se deve abrir.
    /// </summary>
    private bool PrepararMenuDoItem()
    {
        if (_lista.SelectedItems.Count == 0 || _restricao is not null)
        {
            return false;
        }
        // Recomputed here because the menu copies its state from the buttons.
        AtualizarBotoes();
        _menuAbrir.Enabled = _abrir.Enabled;
        _menuObter.Visible = _obter.Visible;
        _menuObter.Enabled = _obter.Enabled;
        _menuEnviar.Visible = _enviar.Visible;
        _menuEnviar.Enabled = _enviar.Enabled;
        _menuImprimir.Enabled = _imprimir.Enabled;
        _menuFavorito.Enabled = _favorito.Enabled;
        // The button's star decides the menu wording, so both agree on whether the action adds or
        // removes.
        _menuFavorito.Text = _favorito.Text.StartsWith("★", StringComparison.Ordinal) ? "Tirar dos favoritos" : "Favoritar";
        return true;
    }
}
