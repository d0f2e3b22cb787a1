namespace Valvotra.Core.Visual;

/// <summary>
/// Diz se a visualidade pode buscar, pode indexar, ou por que não pode. Recebe como
/// <c>Func</c> o que localiza cada artefato, a preferência e o espaço do índice. Por isso
/// este arquivo não sabe de onde esses dados vêm.
/// </summary>
public sealed class DisponibilidadeVisual
{
    private readonly Func<string, string?> _caminhoDoArtefato;
    private readonly Func<PreferenciaVisual> _preferencia;
    private readonly Func<string?> _espacoDoIndice;

    public DisponibilidadeVisual(Func<string, string?> caminhoDoArtefato, Func<PreferenciaVisual> preferencia, Func<string?> espacoDoIndice)
    {
        _caminhoDoArtefato = caminhoDoArtefato;
        _preferencia = preferencia;
        _espacoDoIndice = espacoDoIndice;
    }

    public bool Ativado => _preferencia().Ativado;

    public bool ModelosProntos => _caminhoDoArtefato("image_encoder") is not null && _caminhoDoArtefato("text_encoder") is not null && _caminhoDoArtefato("tokenizer") is not null;

    /// <summary>Pode <b>consultar</b>: texto busca em imagem.</summary>
    public bool PodeBuscar => Ativado && ModelosProntos
        && CompatibilidadeDeEspaco.PodeCombinar(EmbeddingVisual.EspacoDoModeloCongelado, _espacoDoIndice());

    /// <summary>Pode <b>gravar</b>: precisa da torre de imagem, e nada mais.</summary>
    public bool PodeIndexar => Ativado && _caminhoDoArtefato("image_encoder") is not null;

    public string? MotivoDeIndisponibilidade() => MotivoTexto(Motivo(), _espacoDoIndice());

    public MotivoVisualIndisponivel Motivo()
    {
        if (!Ativado) return MotivoVisualIndisponivel.DesativadaPeloUsuario;
        if (!ModelosProntos) return MotivoVisualIndisponivel.ModelosIncompletos;
        if (!CompatibilidadeDeEspaco.PodeCombinar(EmbeddingVisual.EspacoDoModeloCongelado, _espacoDoIndice()))
            return MotivoVisualIndisponivel.EspacoIncompativel;
        return MotivoVisualIndisponivel.Nenhum;
    }

    /// <summary>
    /// O texto do motivo, para o usuário. <c>null</c> quando não há motivo.
    /// </summary>
    /// <param name="espaco">O espaço do índice, citado no texto de espaço incompatível.</param>
    public static string? MotivoTexto(MotivoVisualIndisponivel m, string? espaco = null) => m switch
    {
        MotivoVisualIndisponivel.Nenhum => null,
        MotivoVisualIndisponivel.DesativadaPeloUsuario => "a busca visual não está ativada",
        MotivoVisualIndisponivel.ModelosIncompletos => "os modelos ainda não estão completos neste computador",
        MotivoVisualIndisponivel.EspacoIncompativel => "o índice visual foi gravado em outro espaço de embedding (" + espaco + ") e precisa ser refeito",
        _ => "a busca visual não está disponível neste computador",
    };
}
