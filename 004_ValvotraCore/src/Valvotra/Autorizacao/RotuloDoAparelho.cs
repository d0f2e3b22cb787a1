namespace Valvotra.Autorizacao;

/// <summary>
/// Rótulo de um aparelho. O apelido é dado local, nunca entra no que é
/// assinado: dois aparelhos diferentes podem compartilhar o mesmo apelido.
/// Nada absoluto é exibido sem época e ID visíveis.
/// </summary>
public static class RotuloDoAparelho
{
    /// <summary>
    /// This label is used when the nickname is null, empty or whitespace. IDs of 8 characters or
    /// fewer are shown whole.
    /// </summary>
    public const string Desconhecido = "Aparelho desconhecido";

    /// <summary>Prefixo curto do ID: os 8 primeiros
    /// caracteres.</summary>
    public static string Curto(string id) => id.Length <= 8 ? id : id[..8];

    /// <summary>O apelido, com o rótulo desconhecido quando não há.</summary>
    public static string Nome(string? conhecido) =>
        string.IsNullOrWhiteSpace(conhecido) ? Desconhecido : conhecido.Trim();

    /// <summary>Com época, a tela mostra
    /// <c>Desconhecido · ID 019f4657 · época 7</c>.</summary>
    public static string De(string? conhecido, string id, uint? epoca = null) =>
        epoca is { } e
            ? $"{Nome(conhecido)} · ID {Curto(id)} · época {e}"
            : $"{Nome(conhecido)} · ID {Curto(id)}";
}
