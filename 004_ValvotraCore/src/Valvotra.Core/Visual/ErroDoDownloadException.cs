namespace Valvotra.Core.Visual;

/// <summary>HTTP, checksum, rede ou ativação. Sempre preserva a geração anterior.</summary>
public sealed class ErroDoDownloadException(string m, Exception? i = null) : Exception(m, i);
