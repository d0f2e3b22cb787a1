namespace Valvotra.Core.Visual;

/// <summary>
/// Estados do Visual como aparecem no documento, em um só lugar.
/// </summary>
public static class EstadosVisuais
{
    /// <summary>Visual desligado pelo usuário.</summary>
    public const string NaoAtivado = "nao-ativado";

    /// <summary>Verificação dos modelos em curso.</summary>
    public const string Verificando = "verificando";

    /// <summary>
    /// These strings are written to the document, and public consts are copied into callers at
    /// build time, so editing text means rebuilding every consumer.
    /// </summary>
    public const string Baixando = "baixando";

    public const string Cancelado = "cancelado";

    public const string VerificandoIntegridade = "verificando-integridade";

    public const string Pronto = "pronto";

    public const string Indexando = "indexando";

    public const string ParcialmenteIndexado = "parcialmente-indexado";

    public const string ErroRecuperavel = "erro-recuperavel";

    public const string AtualizacaoDisponivel = "atualizacao-disponivel";

    public const string Indisponivel = "indisponivel";
}
