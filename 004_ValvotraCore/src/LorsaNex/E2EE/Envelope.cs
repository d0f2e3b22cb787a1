using System.Text;
using System.Text.Json.Nodes;

namespace LorsaNex.E2EE;

/// <summary>
/// O envelope E2EE do 2.0: cabeçalho em claro só com o que o ROTEAMENTO precisa
/// (versão, evento, fase, request_id, sid, endereços) e o bloco cifrado.
/// ek — efêmera SEC1 do emissor — vai no cabeçalho em abre/fecha: é o que dá PFS;
/// o emissor destrói a privada depois do segredo. (Herda do recipe/envelope.py.)
///
/// O AAD do GCM é o cabeçalho EM ÂNCORA: com a ek dentro (barra nova, já no 2.0).
/// Cortar campo = tag inválida no outro lado.
/// </summary>
public sealed record Envelope(
    int V,
    string Evento,
    string Fase,
    string RequestId,
    string Sid,
    string From,
    string Target,
    uint Ef,
    uint Et,
    byte[]? Ek,
    byte[] Nonce,
    byte[] Cifrado)
{
    public const int VersaoAtual = 2;

    /// <summary>
    /// Quem pergunta pode explorar (pedido sistêmico antigo cabe em `busca`).
    /// Quem responde, não: o `resultado` cobre as speech acts documentadas
    /// (retornos.md), inclusive `falha` e `vazio`. Outra resposta é saída
    /// proibida (o bit1 morre no host).
    /// </summary>
    public static bool CombinacaoValida(string fase, string evento) => (fase, evento) switch
    {
        ("abre", "busca") or ("abre", "explorar")
            or ("fecha", "resultado") or ("fecha", "listagem")
            or ("sessao", "busca") or ("sessao", "resultado") or ("sessao", "explorar")
            or ("sessao", "listagem") => true,
        _ => false,
    };

    /// <summary>
    /// Only request events count; "resultado" and "listagem" are responses.
    /// </summary>
    public static bool EhPedido(string evento) => evento is "busca" or "explorar";

    /// <summary>
    /// AAD = "valvotra-env|v{v}|{evento}|{fase}|{request_id}|{sid}|{from}|{target}|{ef}|{et}|{ek-b64}".
    /// Mesma string, byte a byte, nos três lados.
    /// </summary>
    public static byte[] Aad(int v, string evento, string fase, string requestId,
        string sid, string from, string target, uint ef, uint et, byte[]? ek)
    {
        // A null ek leaves the last field blank but keeps its separator, so every phase yields the
        // same number of fields.
        string ekB64 = ek is null ? "" : Convert.ToBase64String(ek);
        return Encoding.UTF8.GetBytes(
            $"valvotra-env|v{v}|{evento}|{fase}|{requestId}|{sid}|{from}|{target}|{ef}|{et}|{ekB64}");
    }

    /// <summary>
    /// This is rebuilt from the fields on each read, so it changes whenever a field differs.
    /// </summary>
    public byte[] AadDoCabecalho =>
        Aad(V, Evento, Fase, RequestId, Sid, From, Target, Ef, Et, Ek);

    public JsonObject ParaJson()
    {
        var json = new JsonObject
        {
            ["v"] = V,
            ["evento"] = Evento,
            ["fase"] = Fase,
            ["request_id"] = RequestId,
            ["sid"] = Sid,
            ["from"] = From,
            ["target"] = Target,
            ["ef"] = Ef,
            ["et"] = Et,
            ["n"] = Convert.ToBase64String(Nonce),
            ["c"] = Convert.ToBase64String(Cifrado),
        };
        // ek is left out of the JSON rather than written as null, and DeJson reads an absent "ek"
        // as null, so the round trip keeps the same AAD.
        if (Ek != null) json["ek"] = Convert.ToBase64String(Ek);
        return json;
    }

    /// <summary>Valida a combinação fase×evento e o tamanho da ek (65 bytes). Joga se algo falta/erra.</summary>
    public static Envelope DeJson(JsonObject json)
    {
        int v;
        string evento, fase, requestId, sid, from, target;
        uint ef, et;
        byte[] nonce, cifrado;
        byte[]? ek = null;
        // Any missing field, wrong JSON type, negative ef/et or bad base64 ends here and becomes
        // one ErroDoCofre, while the `when` filter passes an ErroDoCofre through unchanged.
        try
        {
            v = json["v"]!.GetValue<int>();
            evento = json["evento"]!.GetValue<string>();
            fase = json["fase"]!.GetValue<string>();
            requestId = json["request_id"]!.GetValue<string>();
            sid = json["sid"]!.GetValue<string>();
            from = json["from"]!.GetValue<string>();
            target = json["target"]!.GetValue<string>();
            ef = json["ef"]!.GetValue<uint>();
            et = json["et"]!.GetValue<uint>();
            nonce = Convert.FromBase64String(json["n"]!.GetValue<string>());
            cifrado = Convert.FromBase64String(json["c"]!.GetValue<string>());
            var ekNode = json["ek"];
            if (ekNode != null) ek = Convert.FromBase64String(ekNode.GetValue<string>());
        }
        catch (Exception ex) when (ex is not ErroDoCofre)
        {
            throw new ErroDoCofre("Envelope sem os campos obrigatórios.");
        }
        // Any v other than VersaoAtual is rejected, whether older or newer.
        if (v != VersaoAtual)
            throw new ErroDoCofre($"Envelope de versão {v}; esta sonda fala v{VersaoAtual}. Atualize o outro aparelho.");
        if (!FaseE2EE.Conhecida(fase)) throw new ErroDoCofre($"Fase {fase} não faz parte do protocolo.");
        if (string.IsNullOrEmpty(sid)) throw new ErroDoCofre("sid vazio.");
        // The ek format is checked before the phase rule, so a malformed ek fails on its format
        // even in sessao.
        if (ek != null && !Efemero.PublicaPareceValida(ek))
            throw new ErroDoCofre("ek fora do formato x963 de 65 bytes.");
        // abre and fecha require ek, and every other known phase rejects it.
        if (fase is "abre" or "fecha")
        {
            if (ek is null) throw new ErroDoCofre($"Fase {fase} sem ek.");
        }
        else if (ek != null)
        {
            throw new ErroDoCofre("Fase sessao não leva ek.");
        }
        // This runs last, after the phase is known and ek matches it.
        if (!CombinacaoValida(fase, evento))
            throw new ErroDoCofre($"Combinação fase={fase} evento={evento} não existe no protocolo.");
        return new Envelope(v, evento, fase, requestId, sid, from, target, ef, et, ek, nonce, cifrado);
    }

    /// <summary>Tamanho do cabeçalho + cifrado do envelope no fio (registro pro relato de tamanhos). Espelha <c>Envelope.bytes_no_fio</c>.</summary>
    public int BytesNoFio() => Encoding.UTF8.GetByteCount(ParaJson().ToJsonString());
}
