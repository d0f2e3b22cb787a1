namespace Valvotra.Autorizacao;

/// <summary>
/// Categorias estáveis de falha das cerimônias P3. Crescem com o módulo que
/// as usa; uma categoria removida jamais é reutilizada com outro sentido.
/// </summary>
public static class CategoriaAut
{
    /// <summary>
    /// The string is the category, and public consts are copied into callers at build time, so
    /// editing text means rebuilding them; append new ones, never reuse removed text.
    /// </summary>
    public const string Contrato = "contrato";
    public const string CampoDesconhecido = "campo-desconhecido";
    public const string CampoDuplicado = "campo-duplicado";
    public const string CampoAusente = "campo-ausente";
    public const string TipoDesconhecido = "tipo-desconhecido";
    public const string DestinatarioErrado = "destinatario-errado";
    public const string IdentidadeLocalIncoerente = "identidade-local-incoerente";
    public const string NaoAbriu = "nao-abriu";
    public const string SnapshotInvalido = "snapshot-invalido";
    public const string SnapshotIncoerente = "snapshot-incoerente";
    public const string TransicaoIlegal = "transicao-ilegal";
    public const string AutoridadeAusente = "autoridade-ausente";
    public const string FalhaInjetada = "falha-injetada";
    public const string DurabilidadeIndeterminada = "durabilidade-indeterminada";
    public const string RecuperacaoNecessaria = "recuperacao-necessaria";

    // ---- Catálogo P5: tudo o que roda antes do catálogo (âncora e época).
    public const string AncoraDivergente = "ancora-divergente";
    /// <summary>
    /// Each anchor failure has its own string, so ambiguity and absence stay distinguishable.
    /// </summary>
    public const string AncoraAmbigua = "ancora-ambigua";
    public const string AncoraAusente = "ancora-ausente";
    public const string EpocaInvalida = "epoca-invalida";
    public const string EpocaNoMaximo = "epoca-no-maximo";
    public const string MigracaoNecessaria = "migracao-necessaria";
}
