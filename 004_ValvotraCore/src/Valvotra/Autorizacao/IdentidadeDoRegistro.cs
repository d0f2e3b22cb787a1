namespace Valvotra.Autorizacao;

/// <summary>
/// Identidade criptográfica do aparelho e o cartão que a anuncia. A época
/// publicada vem do servidor.
/// </summary>
public static class IdentidadeDoRegistro
{
    /// <summary>Sem época publicada (nenhuma no mirante, ou cartão adotado ainda
    /// indefinido), nasce em 1.</summary>
    public static IdentidadeDaConta Montar(Guid valvotraId, uint? epocaPublicada, string chavePublica, ParDeAssinatura par)
        => new(valvotraId.ToString("d"), epocaPublicada ?? 1u, chavePublica ?? "", par);

    /// <summary>Preferindo o cartão LOCAL quando há um: continuidade de época
    /// de quem não integrou.</summary>
    public static IdentidadeDaConta MontarPreferindoLocal(
        Guid valvotraId, (string Pk, uint Epoca)? local, uint? epocaPublicada,
        string chavePublica, ParDeAssinatura par)
        => local is { } cartaoLocal
            ? Montar(valvotraId, cartaoLocal.Epoca, cartaoLocal.Pk, par)
            : Montar(valvotraId, epocaPublicada, chavePublica, par);
}
