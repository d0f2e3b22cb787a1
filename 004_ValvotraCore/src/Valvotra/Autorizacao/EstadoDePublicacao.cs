namespace Valvotra.Autorizacao;

/// <summary>
/// Um único campo tipado — jamais dois booleanos.
/// </summary>
public enum EstadoDePublicacao
{
    /// <summary>
    /// The first member is the enum's default value, 0, so an uninitialized field reads
    /// DESCONHECIDO.
    /// </summary>
    DESCONHECIDO,
    PENDENTE,
    ENVIADO,
    CONFIRMADO,
    DIVERGENTE,
    AExportar,
    AImportar,
}
