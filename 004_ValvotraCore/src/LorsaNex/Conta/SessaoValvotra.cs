using System.Text.Json.Serialization;

namespace LorsaNex.Conta;

/// <summary>A sessão da conta no Supabase Auth: quem entrou, os dois tokens e quando o de acesso vence.</summary>
/// <param name="ExpiraEm">O vencimento do token de acesso (UTC).</param>
internal sealed record SessaoValvotra(
    [property: JsonPropertyName("user_id")] string UserId,
    [property: JsonPropertyName("access_token")] string AccessToken,
    [property: JsonPropertyName("refresh_token")] string RefreshToken,
    [property: JsonPropertyName("expira_em")] DateTimeOffset ExpiraEm)
{
    /// <summary>Antecedência com que a sessão pede renovação antes de vencer.</summary>
    internal static readonly TimeSpan Antecedencia = TimeSpan.FromMinutes(5);

    /// <summary>Perto do vencimento (ou vencida): renovar antes de usar.</summary>
    internal bool PrecisaRenovar => DateTimeOffset.UtcNow >= ExpiraEm - Antecedencia;

    /// <summary>O token de acesso já venceu: o servidor não o aceita mais.</summary>
    internal bool Expirado => DateTimeOffset.UtcNow >= ExpiraEm;
}
