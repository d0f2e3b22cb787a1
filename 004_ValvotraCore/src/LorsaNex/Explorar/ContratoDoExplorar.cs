namespace LorsaNex.Explorar;

/// <summary>
/// O contrato do comando <c>explorar</c> que o Agent aceita: as seções, as ordens, os estados da
/// resposta, as ações sobre favoritos e os limites da página.
/// </summary>
internal static class ContratoDoExplorar
{
    internal const int Versao = 1;

    /// <summary>As seções aceitas.</summary>
    internal static readonly IReadOnlyList<string> Secoes =
        ["recentes", "fotos", "arquivos", "pastas", "tipo", "favoritos"];

    /// <summary>
    /// Os critérios de ordenação aceitos. Qualquer outro valor na consulta é inválido.
    /// </summary>
    internal static readonly IReadOnlyList<string> Ordens =
        ["recentes", "antigos", "nomeAZ", "nomeZA", "tamanho"];

    internal const string SecaoRecentes = "recentes";
    internal const string SecaoFotos = "fotos";
    internal const string SecaoArquivos = "arquivos";
    internal const string SecaoPastas = "pastas";

    /// <summary>A seção do filtro por tipo: <c>tipo=&lt;slug&gt;</c>.</summary>
    internal const string SecaoTipo = "tipo";

    internal const string SecaoFavoritos = "favoritos";

    internal const string OrdemRecentes = "recentes";
    internal const string OrdemAntigos = "antigos";

    /// <summary>Ordem alfabética do nome, de A para Z.</summary>
    internal const string OrdemNomeAZ = "nomeAZ";

    /// <summary>O inverso da alfabética: Z para A.</summary>
    internal const string OrdemNomeZA = "nomeZA";

    /// <summary>Tamanho decrescente — maior primeiro.</summary>
    internal const string OrdemTamanho = "tamanho";

    internal const string StatusOk = "ok";
    internal const string StatusInvalido = "invalido";
    internal const string StatusCursorInvalido = "cursor-invalido";
    internal const string StatusIndisponivel = "indisponivel";
    internal const string StatusNaoEncontrado = "nao-encontrado";

    internal const string AcaoFavoritar = "favoritar";
    internal const string AcaoDesfavoritar = "desfavoritar";

    /// <summary>O rótulo do bucket por trás de <c>tipo=pasta</c>.</summary>
    internal const string TipoPasta = "pasta";

    /// <summary>O id da raiz sintética do filtro de tipo pasta.</summary>
    internal const string TipoRaiz = "raiz";

    /// <summary>O tamanho máximo da página de uma pasta.</summary>
    internal const int TetoDaPasta = 1024;

    internal const int LimitePadrao = 50;
    internal const int LimiteMaximo = 100;

    /// <summary>O orçamento de bytes UTF-8 da resposta.</summary>
    internal const int TetoDaRespostaEmBytes = 122880;
}
