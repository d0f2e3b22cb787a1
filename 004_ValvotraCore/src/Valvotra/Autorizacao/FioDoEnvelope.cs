using System.Text;
using LorsaNex.E2EE;

namespace Valvotra.Autorizacao;

// O envelope no fio: sua forma de texto canônica e a leitura que o valida antes
// de ele ser aceito. Evento externo é ENTRADA DE PROTOCOLO, e só entra se tiver
// exatamente os campos conhecidos.
public static class FioDoEnvelope
{
    public const string Formato = "valvotra-envelope-fio-1";

    // Os campos do envelope. Um campo fora desta lista num envelope de entrada
    // faz ele ser REJEITADO.
    private static readonly string[] Campos =
    {
        "formato", "v", "evento", "fase", "request_id", "sid", "from", "target", "ef", "et",
        "ek_presente", "ek", "nonce", "cifrado"
    };

    public static string Texto(LorsaNex.E2EE.Envelope e)
    {
        Tabela t = new();
        t.Por("formato", Formato);
        t.Por("v", e.V.ToString());
        t.Por("evento", e.Evento);
        t.Por("fase", e.Fase);
        t.Por("request_id", e.RequestId);
        t.Por("sid", e.Sid);
        t.Por("from", e.From);
        t.Por("target", e.Target);
        t.Por("ef", e.Ef.ToString());
        t.Por("et", e.Et.ToString());
        // Sem `ek` não é o mesmo que `ek` vazio: por isso o campo `ek_presente`.
        t.Por("ek_presente", e.Ek == null ? "nao" : "sim");
        // `ek` is always written, even when absent, so the text always carries every field in
        // `Campos`.
        t.Por("ek", e.Ek == null ? "" : Convert.ToBase64String(e.Ek));
        t.Por("nonce", Convert.ToBase64String(e.Nonce));
        t.Por("cifrado", Convert.ToBase64String(e.Cifrado));
        return t.Texto(["envelope do valvotra, canonico"]);
    }

    /// <summary>
    /// Wire form is base64 of the UTF-8 canonical text; `DoFio` undoes exactly these two layers
    /// before `Ler`.
    /// </summary>
    public static string ParaOFio(LorsaNex.E2EE.Envelope e) =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes(Texto(e)));

    public static LorsaNex.E2EE.Envelope Ler(string blob)
    {
        Tabela t = Tabela.Ler(blob);

        if (!t.Tem("formato"))
        {
            throw new ErroDoFioDoEnvelope("campo ausente no envelope: `formato`");
        }
        string formato = t.Exigir("formato");
        if (formato != Formato)
        {
            throw new ErroDoFioDoEnvelope("versao de envelope desconhecida: " + formato);
        }

        // ORDINAL, como o resto das tabelas canônicas do projeto.
        List<string> sobra = t.Ordem.Where(k => !Array.Exists(Campos, c => c == k)).Order(StringComparer.Ordinal).ToList();
        if (sobra.Count > 0)
        {
            throw new ErroDoFioDoEnvelope("campo excedente no envelope: " + string.Join(", ", sobra));
        }

        // A missing `v` and a non-integer `v` both give the same "absent" error.
        if (!int.TryParse(Segura("v"), out int versao))
        {
            throw new ErroDoFioDoEnvelope("campo ausente no envelope: `v`");
        }

        string presente = Segura("ek_presente");
        if (presente != "sim" && presente != "nao")
        {
            throw new ErroDoFioDoEnvelope("campo ausente no envelope: `ek_presente`");
        }
        // With `nao`, `ek` is never read, so its content plays no part in the result.
        byte[] ek = presente == "sim" ? Base("ek") : null;

        byte[] Base(string c)
        {
            try { return Convert.FromBase64String(Segura(c)); }
            catch (FormatException) { throw new ErroDoFioDoEnvelope("campo `" + c + "` nao e base64 valido"); }
        }
        // Parsed as unsigned: a negative or non-numeric `ef`/`et` fails with the "absent" message.
        uint Numero(string c) =>
            uint.TryParse(Segura(c), out uint n) ? n : throw new ErroDoFioDoEnvelope("campo ausente no envelope: `" + c + "`");

        string Segura(string c) =>
            t.Tem(c) ? t.Exigir(c) : throw new ErroDoFioDoEnvelope("campo ausente no envelope: `" + c + "`");

        return new LorsaNex.E2EE.Envelope(
            versao, Segura("evento"), Segura("fase"), Segura("request_id"), Segura("sid"),
            Segura("from"), Segura("target"),
            Numero("ef"), Numero("et"),
            ek,
            Base("nonce"), Base("cifrado"));
    }

    public static LorsaNex.E2EE.Envelope DoFio(string base64)
    {
        byte[] bytes;
        // A bad outer base64 is reported as field `blob`, distinct from per-field base64 errors.
        try { bytes = Convert.FromBase64String(base64); }
        catch (FormatException) { throw new ErroDoFioDoEnvelope("campo `blob` nao e base64 valido"); }
        return Ler(Encoding.UTF8.GetString(bytes));
    }
}

public sealed class ErroDoFioDoEnvelope : Exception
{
    public ErroDoFioDoEnvelope(string mensagem) : base(mensagem) { }
}
