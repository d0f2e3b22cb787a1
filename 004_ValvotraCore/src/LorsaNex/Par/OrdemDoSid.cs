using System.Buffers.Binary;

namespace LorsaNex.Par;

/// <summary>
/// A ordem canônica entre dois identificadores (GUID no formato "D"): compara-se
/// byte a byte a forma big-endian de 16 bytes, não o texto.
/// </summary>
internal static class OrdemDoSid
{
    /// <summary>
    /// Escreve em <paramref name="destino"/> os 16 bytes big-endian do identificador.
    /// Falso se o texto não for um GUID no formato "D" ou se o destino for curto.
    /// </summary>
    internal static bool TentarBytes(string? sid, Span<byte> destino)
    {
        if (destino.Length < 16 || sid is null || !Guid.TryParseExact(sid, "D", out var guid)) return false;
        // Big-endian keeps the bytes in the order the "D" text shows them; the default layout
        // would swap the first three groups and break the order.
        return guid.TryWriteBytes(destino, bigEndian: true, out var escrito) && escrito == 16;
    }

    internal static bool Valido(string? sid)
    {
        Span<byte> bytes = stackalloc byte[16];
        return TentarBytes(sid, bytes);
    }

    /// <summary>
    /// Compara dois identificadores pela ordem canônica: -1, 0 ou 1; <c>null</c> se
    /// algum dos dois não for válido.
    /// </summary>
    internal static int? Comparar(string? a, string? b)
    {
        Span<byte> doA = stackalloc byte[16];
        Span<byte> doB = stackalloc byte[16];
        // Either side invalid gives null, never an order.
        if (!TentarBytes(a, doA) || !TentarBytes(b, doB)) return null;
        // The first differing byte decides, compared unsigned from 0 to 255.
        for (var i = 0; i < 16; i++)
            if (doA[i] != doB[i]) return doA[i] < doB[i] ? -1 : 1;
        return 0;
    }
}
