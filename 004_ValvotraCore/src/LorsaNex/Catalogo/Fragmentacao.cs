using System;
using System.Collections.Generic;
using System.Text.Json;

namespace LorsaNex.Catalogo;

/// <summary>
/// Monta e desmonta a resposta do catálogo em fragmentos que cabem no
/// envelope.
///
/// Ordem fixa, porque é assim que o selo de autenticidade funciona:
///
///   claro -> cifra -> fragmenta  (emissor)
///   junta -> decifra -> claro    (anunciante)
///
/// O selo cobre o texto inteiro, não pedaço por pedaço. Cifrar fragmento a
/// fragmento exigiria um nonce por pedaço e abriria a porta de trocar pedaços
/// entre respostas diferentes.
/// </summary>
internal static class Fragmentacao
{
    /// <summary>
    /// Bytes de cifrado por fragmento, antes do base64.
    /// </summary>
    internal const int BytesPorFragmento = 90 * 1024;

    /// <summary>
    /// Divide o cifrado em fragmentos e os devolve já em base64, porque cada um
    /// vira campo string do JSON do envelope.
    ///
    /// Resposta vazia ainda sai como UM fragmento de dados vazios: o destinatário
    /// precisa saber que o emissor respondeu "catálogo vazio", e isso é diferente
    /// de não ter respondido nada.
    /// </summary>
    internal static List<string> Partir(byte[] cifrado)
    {
        var partes = new List<string>();
        for (var i = 0; i < cifrado.Length; i += BytesPorFragmento)
        {
            // The last fragment may be shorter: 200 KiB of ciphertext becomes 90, 90 and 20 KiB.
            // 90 KiB is a multiple of 3, so every full fragment encodes to 122880 base64
            // characters with no padding.
            var tamanho = Math.Min(BytesPorFragmento, cifrado.Length - i);
            partes.Add(Convert.ToBase64String(cifrado, i, tamanho));
        }
        if (partes.Count == 0) partes.Add("");
        return partes;
    }

    /// <summary>
    /// Junta os fragmentos na ordem do índice e devolve o cifrado.
    /// Null se faltar algum índice ou o base64 estiver corrompido.
    /// </summary>
    internal static byte[]? Juntar(IReadOnlyDictionary<int, string> pedacos, int total)
    {
        // The count must match exactly, so an extra or missing index rejects the whole set before
        // any decoding.
        if (total <= 0 || pedacos.Count != total) return null;

        var bytes = new List<byte>();
        for (var i = 0; i < total; i++)
        {
            if (!pedacos.TryGetValue(i, out var digits)) return null;
            // An empty fragment adds no bytes. Partir sends this form for an empty response.
            if (digits.Length == 0) continue;
            try { bytes.AddRange(Convert.FromBase64String(digits)); }
            catch (FormatException) { return null; }
        }
        return [.. bytes];
    }

    internal static byte[] EmBytes(PayloadDoCatalogo payload)
        => JsonSerializer.SerializeToUtf8Bytes(payload, FragmentoJson.Default.PayloadDoCatalogo);

    /// <summary>
    /// Malformed JSON comes back as null instead of an exception; the caller reports it as a
    /// deserialization failure.
    /// </summary>
    internal static PayloadDoCatalogo? DeBytes(byte[] claro)
    {
        try { return JsonSerializer.Deserialize(claro, FragmentoJson.Default.PayloadDoCatalogo); }
        catch (JsonException) { return null; }
    }
}
