using System.Text.Json;
using System.Text.Json.Nodes;

namespace LorsaNex.Relay;

// O protocolo do Valvotra com o Relay: quadros JSON com `topic`, `event`, `payload` e `ref`,
// sempre num canal privado da conta.
internal static class ProtocoloRelay
{
    internal const bool Privado = true;

    internal const string PrefixoCanal = "valvotra:conta:";

    // O tópico do canal privado da conta: `realtime:` seguido do nome do canal, valvotra:conta:<userId>.
    internal static string TopicoDaConta(string userId) =>
        "realtime:" + PrefixoCanal + userId;

    // A url do websocket do Relay, com a chave publicável e a versão 1.0.0 do protocolo.
    internal static Uri Endereco(string urlDoProjeto, string chavePublicavel) =>
        new(
            urlDoProjeto.TrimEnd('/').Replace("https://", "wss://", StringComparison.Ordinal)
                .Replace("http://", "ws://", StringComparison.Ordinal) +
            "/realtime/v1/websocket?apikey=" + chavePublicavel + "&vsn=1.0.0");

    // O quadro de entrada (`phx_join`) no canal privado da conta. `access_token` é o JWT do usuário;
    // a presença só é ligada quando há chave de presença.
    internal static JsonObject MontarEntrada(string topico, string jwt, string chaveDePresenca, string referencia)
    {
        JsonObject config = new()
        {
            ["broadcast"] = new JsonObject { ["self"] = false },
            ["private"] = true,
        };
        if (!string.IsNullOrEmpty(chaveDePresenca))
        {
            config["presence"] = new JsonObject { ["enabled"] = true, ["key"] = chaveDePresenca };
        }
        JsonObject quadro = new()
        {
            ["topic"] = topico,
            ["event"] = "phx_join",
        };
        quadro["payload"] = new JsonObject { ["config"] = config, ["access_token"] = jwt };
        quadro["ref"] = referencia;
        Conferir(quadro);
        return quadro;
    }

    // O quadro «presence» com o `track` deste aparelho e as capacidades que ele anuncia.
    // «busca_pronta» só vai no quadro quando é conhecida.
    internal static JsonObject MontarTrack(string topico, string valvotraId, string referencia,
        CapacidadeVisual visual = default)
    {
        JsonObject quadro = new()
        {
            ["topic"] = topico,
            ["event"] = "presence",
            ["payload"] = new JsonObject
            {
                ["type"] = "presence",
                ["event"] = "track",
                ["payload"] = new JsonObject
                {
                    ["valvotra_id"] = valvotraId,
                    ["plataforma"] = "windows",
                    ["visual_suportado"] = visual.Suportado,
                    ["visual_habilitado"] = visual.Efetiva,
                    ["miniaturas_suportadas"] = visual.MiniaturasSuportadas,
                    ["miniaturas_habilitadas"] = visual.AtendeMiniaturas,
                    ["par_prontidao"] = 2,
                    ["recebe_arquivos_v1"] = visual.RecebeArquivos,
                    ["imprime_v1"] = visual.Imprime,
                    ["explorar_v1"] = visual.Explorar,
                    ["busca_p2p_v1"] = visual.BuscaPeloPar,
                },
            },
            ["ref"] = referencia,
        };
        if (visual.BuscaPronta is { } buscaPronta)
        {
            quadro["payload"]!["payload"]!["busca_pronta"] = buscaPronta;
        }
        return quadro;
    }

    // O `broadcast` no canal: o evento e o conteúdo vão aninhados em `payload`.
    internal static JsonObject MontarBroadcast(string topico, string evento, JsonNode? conteudo, string referencia)
    {
        return new JsonObject
        {
            ["topic"] = topico,
            ["event"] = "broadcast",
            ["payload"] = new JsonObject
            {
                ["type"] = "broadcast",
                ["event"] = evento,
                ["payload"] = conteudo,
            },
            ["ref"] = referencia,
        };
    }

    internal static JsonObject MontarBatimento(string referencia) =>
        new()
        {
            ["topic"] = "phoenix",
            ["event"] = "heartbeat",
            ["payload"] = new JsonObject(),
            ["ref"] = referencia,
        };

    // A renovação do JWT num canal em que já se entrou.
    internal static JsonObject MontarRenovacao(string topico, string jwt, string referencia) =>
        new()
        {
            ["topic"] = topico,
            ["event"] = "access_token",
            ["payload"] = new JsonObject { ["access_token"] = jwt },
            ["ref"] = referencia,
        };

    // Conferido antes do envio: o quadro de entrada tem de pedir canal privado e levar o JWT.
    internal static void Conferir(JsonObject quadro)
    {
        string joined = quadro.ToJsonString();
        if (!joined.Contains("\"private\":true", StringComparison.Ordinal))
        {
            throw new ProtocoloVioladoException(
                "Quadro de entrada SEM \"private\":true. Um canal não privado é OUTRO canal — o cliente entraria numa sala " +
                "vazia, sem erro, e ficaria esperando para sempre. Quadro montado: " + joined);
        }
        if (quadro["payload"]?["access_token"] is null)
        {
            throw new ProtocoloVioladoException(
                "Quadro de entrada SEM access_token. Canal privado exige JWT de usuário: sem ele o RLS " +
                "não tem `auth.uid()` para avaliar e a entrada é recusada.");
        }
    }
}

// As regras de quando pedir a busca por imagem a um aparelho e de quais resultados aceitar.
internal static class RegraDaBuscaVisual
{
    internal static bool PedirVisual(FiltroDeConteudo filtro) =>
        filtro is FiltroDeConteudo.Todos or FiltroDeConteudo.Imagens;

    internal static bool PerguntarAoAparelho(string corDoSemaforo) =>
        !string.Equals(corDoSemaforo, "vermelho", StringComparison.Ordinal);

    internal static bool MostraAvisoDoAparelho(string? erro) =>
        !string.IsNullOrWhiteSpace(erro);

    internal static bool PedirVisualAoDestino(
        FiltroDeConteudo filtro,
        string corDoSemaforo,
        bool? visualHabilitadoAnunciado) =>
        PedirVisual(filtro) &&
        string.Equals(corDoSemaforo, "verde", StringComparison.Ordinal) &&
        visualHabilitadoAnunciado == true;

    internal static bool ForaDoAr(string corDoSemaforo, string plataforma, bool nossoCanalDePe)
    {
        // Vermelho está fora do ar; verde está no ar; nas outras cores, só o telefone com o nosso canal de pé.
        return corDoSemaforo switch
        {
            "vermelho" => true,
            "verde" => false,
            _ => nossoCanalDePe && plataforma is "ios" or "android",
        };
    }

    // Resultado achado pela busca visual só é aceito se ela foi pedida.
    internal static bool Aceitar(string achadoEm, bool pediuVisual) =>
        pediuVisual || !string.Equals(achadoEm, "visual", StringComparison.Ordinal);

    // As miniaturas que repetem a pasta e o caminho de uma linha textual, ou de outra miniatura, ficam de fora.
    internal static (
        IReadOnlyList<ResultadoRemoto> Textuais,
        IReadOnlyList<ResultadoRemoto> Miniaturas) Separar(
        IReadOnlyList<ResultadoRemoto> resultados)
    {
        List<ResultadoRemoto> textuais = resultados
            .Where(r => r.AchadoEm != "visual")
            .ToList();
        HashSet<(string, string)> pastas = new(textuais.Select(r => (r.Pasta, r.Caminho)));
        List<ResultadoRemoto> miniaturas = resultados
            .Where(r => r.AchadoEm == "visual" && pastas.Add((r.Pasta, r.Caminho)))
            .ToList();
        return (textuais, miniaturas);
    }
}
