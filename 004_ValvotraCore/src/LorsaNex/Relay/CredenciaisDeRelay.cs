namespace LorsaNex.Relay;

/// <summary>
/// Credenciais que o agent guarda depois de autenticar com o relay.
/// </summary>
internal sealed record CredencialDeRelay(
    string UserId,
    string AccessToken,
    DateTimeOffset ExpiraEm,
    string? ValvotraId = null);
