namespace LorsaNex.Par;

/// <summary>
/// Um envelope de negociação do par no trilho do relay: tipo, sid, quem manda, para quem,
/// a efêmera pública de quem manda e o corpo selado (nonce + cifrado), ou o motivo de uma recusa.
/// No fio cada campo é um texto; os bytes vão em base64.
/// </summary>
internal sealed record EnvelopeDeNegociacao(
    TipoDeNegociacao Tipo,
    string Sid,
    string De,
    string Para,
    byte[]? EfemeroPublico,
    byte[]? Nonce,
    byte[]? Cifrado,
    string? Motivo)
{
    /// <summary>Os campos do fio; os ausentes ficam de fora.</summary>
    internal Dictionary<string, object> ParaDicionario()
    {
        var campos = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["tipo"] = Tipo.ToString().ToLowerInvariant(),
            ["sid"] = Sid,
            ["de"] = De,
            ["para"] = Para,
        };
        if (EfemeroPublico is not null) campos["efemero"] = Convert.ToBase64String(EfemeroPublico);
        if (Nonce is not null) campos["nonce"] = Convert.ToBase64String(Nonce);
        if (Cifrado is not null) campos["cifrado"] = Convert.ToBase64String(Cifrado);
        if (Motivo is not null) campos["motivo"] = Motivo;
        return campos;
    }

    /// <summary>Lê os campos do fio; null se falta um campo obrigatório, o tipo não existe ou um base64 não abre.</summary>
    internal static EnvelopeDeNegociacao? Ler(IReadOnlyDictionary<string, string?> campos)
    {
        string? Campo(string nome) => campos.TryGetValue(nome, out var valor) && !string.IsNullOrEmpty(valor) ? valor : null;

        if (Campo("tipo") is not { } tipoTexto || Campo("sid") is not { } sid
            || Campo("de") is not { } de || Campo("para") is not { } para)
            return null;
        TipoDeNegociacao? tipo = null;
        foreach (var candidato in Enum.GetValues<TipoDeNegociacao>())
            if (string.Equals(candidato.ToString(), tipoTexto, StringComparison.OrdinalIgnoreCase))
                tipo = candidato;
        if (tipo is null) return null;

        if (!Bytes(Campo("efemero"), out var efemero) || !Bytes(Campo("nonce"), out var nonce)
            || !Bytes(Campo("cifrado"), out var cifrado))
            return null;
        return new EnvelopeDeNegociacao(tipo.Value, sid, de, para, efemero, nonce, cifrado, Campo("motivo"));
    }

    private static bool Bytes(string? texto, out byte[]? bytes)
    {
        bytes = null;
        if (texto is null) return true;
        try
        {
            bytes = Convert.FromBase64String(texto);
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
