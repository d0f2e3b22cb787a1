namespace LorsaNex.Residente;

/// <summary>
/// O estado do relay de buscas: se está conectado, desde quando, quantas buscas
/// atendeu e o atendimento em curso.
/// </summary>
internal sealed record EstadoDoRelay(
    bool Conectado, DateTimeOffset? Desde, int BuscasAtendidas, string? Atendimento);
