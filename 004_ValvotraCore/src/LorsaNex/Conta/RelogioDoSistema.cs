namespace LorsaNex.Conta;

/// <summary>Relógio do Windows: tempo de parede (UTC), tempo desde o boot (monótono) e a
/// partida do host.</summary>
internal static class RelogioDoSistema
{
    /// <summary>
    /// Null means the registry has not been read yet; an empty string means it was read and nothing
    /// was found.
    /// </summary>
    private static string? _partida;

    /// <summary>Observação do relógio em segundos.</summary>
    internal static ObservacaoDoTempo Observar() =>
        new(DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            Environment.TickCount64 / 1000,
            PartidaDoSistema());

    /// <summary>Identificador da partida do host: igual enquanto o host segue ligado,
    /// diferente após recomeço. O <c>BootId</c> do Gerenciador de Memória lido do registro;
    /// vazio se não detectável. O valor é lido uma vez e guardado.</summary>
    internal static string PartidaDoSistema()
    {
        if (_partida is not null)
            return _partida;

        string partida = "";

        // Other platforms skip the registry and always get an empty value.
        if (OperatingSystem.IsWindows())
        {
            try
            {
                if (Microsoft.Win32.Registry.GetValue(
                        @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management\PrefetchParameters",
                        "BootId",
                        null) is { } boot)
                {
                    partida = Convert.ToString(boot, System.Globalization.CultureInfo.InvariantCulture) ?? "";
                }
            }
            catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException or InvalidCastException or FormatException)
            {
                // chave ilegível — partida vazia
            }
        }

        // The empty result is cached too, so a missing or unreadable key is never read again.
        return _partida = partida;
    }
}
