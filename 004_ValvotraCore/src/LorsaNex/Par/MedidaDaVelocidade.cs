namespace LorsaNex.Par;


/// <summary>
/// Mede a velocidade de uma transferência a partir de quanto já chegou.
///
/// Velocidade amostrada, e não média do intervalo: uma média ponta a ponta lembra o
/// começo parado de quem está baixando e mascara a queda na metade do caminho.  A
/// amostra é suavizada para que uma única rajada de rede não domine a leitura.
/// </summary>
internal sealed class MedidaDaVelocidade
{
    /// <summary>Quanto entra de cada amostra: 0,7 do valor anterior e 0,3 do atual.</summary>
    internal const double Peso = 0.3;

    /// <summary>
    /// Intervalo mínimo entre amostras: uma chamada mais próxima da amostra anterior
    /// não produz velocidade nova.
    /// </summary>
    internal static readonly TimeSpan IntervaloMinimo = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Both start at zero, so the first sample is measured from zero bytes at time zero.
    /// </summary>
    private long _bytesDaUltimaAmostra;
    private TimeSpan _instanteDaUltimaAmostra;
    /// <summary>
    /// Null until the first accepted sample, which is then taken as it is, without blending.
    /// </summary>
    private double? _suavizada;

    /// <summary>
    /// Registra quanto já chegou e quanto tempo passou.  As chamadas que caem antes
    /// de <see cref="IntervaloMinimo"/> passam caladas.
    /// </summary>
    internal void Registrar(long recebidos, TimeSpan decorrido)
    {
        var intervalo = decorrido - _instanteDaUltimaAmostra;
        var trecho = recebidos - _bytesDaUltimaAmostra;

        // A smaller byte count or an earlier instant only moves the baseline; the smoothed value
        // is kept as it was.
        if (trecho < 0 || intervalo < TimeSpan.Zero)
        {
            // Recomeço: o trecho que sobraria viraria velocidade negativa.
            _bytesDaUltimaAmostra = recebidos;
            _instanteDaUltimaAmostra = decorrido;
            return;
        }

        // The baseline stays put, so the bytes of a short call are counted in the next sample, not
        // lost.
        if (intervalo < IntervaloMinimo) return;

        var amostra = trecho / intervalo.TotalSeconds;
        // Example: previous 1000 B/s, new sample 2000 B/s gives 0.3·2000 + 0.7·1000 = 1300 B/s.
        _suavizada = _suavizada is { } antes ? (Peso * amostra) + ((1 - Peso) * antes) : amostra;
        _bytesDaUltimaAmostra = recebidos;
        _instanteDaUltimaAmostra = decorrido;
    }

    /// <summary>Velocidade suavizada, ou <c>null</c> sem amostra positiva ainda.</summary>
    internal long? BytesPorSegundo => _suavizada is { } valor && valor > 0 ? (long)Math.Round(valor) : null;

    /// <summary>
    /// Média total, para o fim da transferência: pesa também o começo que o valor
    /// suavizado deixou de ler.
    /// </summary>
    internal static long? Media(long recebidos, TimeSpan decorrido)
        => recebidos > 0 && decorrido > TimeSpan.Zero
            ? (long)Math.Round(recebidos / decorrido.TotalSeconds)
            : null;

    /// <summary>Um número de bytes escrito como ele aparece, em B/KB/MB/GB/TB.</summary>
    internal static string EmBytes(long bytes)
    {
        ReadOnlySpan<string> unidades = ["B", "KB", "MB", "GB", "TB"];
        var valor = (double) bytes;
        var u = 0;
        // Stops at TB, so larger values show above 1024 TB. Example: 1536 bytes gives "1.5 KB".
        while (valor >= 1024 && u < unidades.Length - 1) { valor /= 1024; u++; }
        return u == 0
            ? FormattableString.Invariant($"{bytes} B")
            : FormattableString.Invariant($"{valor:0.#} {unidades[u]}");
    }

    /// <summary>Uma velocidade do mesmo mapa, em <c>/s</c>.</summary>
    internal static string EmVelocidade(long bytesPorSegundo) => EmBytes(bytesPorSegundo) + "/s";

    /// <summary>Um tempo escrito como a gente diz — segundos enquanto não chega a 1 minuto.</summary>
    internal static string EmTempo(TimeSpan decorrido)
    {
        if (decorrido < TimeSpan.Zero) decorrido = TimeSpan.Zero;
        // Example: 125 s gives "2 min 5 s"; 59.96 s shows as "60 s", since it is still under 60.
        return decorrido.TotalSeconds < 60
            ? FormattableString.Invariant($"{decorrido.TotalSeconds:0.#} s")
            : FormattableString.Invariant($"{(int) decorrido.TotalMinutes} min {decorrido.Seconds} s");
    }
}
