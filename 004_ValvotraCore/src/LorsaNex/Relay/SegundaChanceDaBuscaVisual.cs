using System.Globalization;
using LorsaNex.Par;
using Valvotra.Core.Visual;

namespace LorsaNex.Relay;

// A segunda chance da busca por imagem num aparelho do par: quando a parte visual volta não
// executada por «tempo-esgotado» ou «ocupado», a pergunta é repetida enquanto o prazo total
// ainda deixa ao aparelho o orçamento inteiro de quem atende.
internal static class SegundaChanceDaBuscaVisual
{
    internal const string Preparando = "Preparando a busca por imagem nesse aparelho…";

    internal static readonly IReadOnlySet<string> MotivosComSegundaChance =
        new HashSet<string>(new[] { "tempo-esgotado", "ocupado" }, StringComparer.Ordinal);

    internal static readonly TimeSpan IntervaloMinimo = TimeSpan.FromSeconds(1);

    internal static TimeSpan PrazoTotal => AvisoDaSecaoVisual.Prazo;
    internal static TimeSpan OrcamentoDeQuemAtende => AtendenteDeBusca.OrcamentoPadraoDaBuscaVisual;

    internal static TimeSpan EsperaDaTentativa(TimeSpan desdeOPrimeiroEnvio)
    {
        TimeSpan restante = PrazoTotal - desdeOPrimeiroEnvio;
        return restante < ClienteRelay.PrazoDaPergunta ? restante : ClienteRelay.PrazoDaPergunta;
    }

    // O que se lê de uma resposta: se chegou, se a parte visual foi executada e por quê não.
    internal readonly record struct LeituraDaResposta(bool Chegou, bool? VisualExecutada, string? Motivo);

    // Pergunta e, se a parte visual voltou com motivo de segunda chance, repete. «ocupado» pode repetir
    // enquanto houver prazo; «tempo-esgotado» repete só uma vez. Devolve a última resposta que chegou,
    // ou null se a pergunta deixou de ser vigente.
    internal static async Task<T?> PerguntarComEsperaAsync<T>(
        Func<TimeSpan, Task<T>> perguntar,
        Func<T, LeituraDaResposta> ler,
        Func<bool> vigente,
        Action<T> aoRepetir,
        bool pediuVisual,
        Guid destino,
        Action<string>? diario,
        Func<TimeSpan> relogio,
        Func<TimeSpan, Task> pausa) where T : class
    {
        TimeSpan inicio = relogio();
        T? aplicar = null;
        bool segundaChanceUsada = false;
        int tentativa = 1;
        while (true)
        {
            T resposta = await perguntar(EsperaDaTentativa(relogio() - inicio)).ConfigureAwait(true);
            if (!vigente())
            {
                return null;
            }

            LeituraDaResposta leitura = ler(resposta);
            if (!leitura.Chegou)
            {
                return aplicar ?? resposta;
            }

            aplicar = resposta;
            if (!pediuVisual ||
                leitura.VisualExecutada != false ||
                leitura.Motivo is null ||
                !MotivosComSegundaChance.Contains(leitura.Motivo))
            {
                return aplicar;
            }

            TimeSpan decorrido = relogio() - inicio;
            diario?.Invoke(LinhaDaTentativa(destino, leitura.Motivo, tentativa, decorrido));

            bool ocupado = string.Equals(leitura.Motivo, "ocupado", StringComparison.Ordinal);
            if (!ocupado && segundaChanceUsada)
            {
                return aplicar;
            }
            if (PrazoTotal - (decorrido + IntervaloMinimo) < OrcamentoDeQuemAtende)
            {
                return aplicar;
            }
            if (!ocupado)
            {
                segundaChanceUsada = true;
            }

            aoRepetir(resposta);
            await pausa(IntervaloMinimo).ConfigureAwait(true);
            if (!vigente())
            {
                return null;
            }
            tentativa++;
        }
    }

    internal static string LinhaDaTentativa(Guid destino, string? motivo, int tentativa, TimeSpan desdeOPrimeiroEnvio) =>
        string.Create(
            CultureInfo.InvariantCulture,
            $"BUSCA {IdCurto.De(destino)} visual {Codigo.Limpo(motivo)} · tentativa {tentativa} · {(long)desdeOPrimeiroEnvio.TotalMilliseconds} ms");

    internal static bool Repetir(bool pediuVisual, bool primeiraTentativa, bool? visualExecutada, string? motivo) =>
        pediuVisual && primeiraTentativa &&
        visualExecutada == false &&
        motivo is not null &&
        MotivosComSegundaChance.Contains(motivo);

    // A frase de quem volta sem resultado visual, sem culpar o aparelho. Só quando a busca por
    // imagem foi pedida e não foi executada.
    internal static string? Aviso(bool pediuVisual, bool? visualExecutada, string? motivo)
    {
        if (!pediuVisual || visualExecutada != false)
        {
            return null;
        }

        if (motivo is not null && MotivosComSegundaChance.Contains(motivo))
        {
            return "A busca por imagem não terminou a tempo.";
        }

        return string.Equals(motivo, "falhou", StringComparison.Ordinal)
            ? "A busca por imagem falhou."
            : "A busca por imagem não está disponível agora.";
    }

    // O «não encontrei nada» só vale quando não há aviso da busca por imagem.
    internal static bool PodeDizerNadaEncontrado(int quantidade, bool pediuVisual, bool? visualExecutada) =>
        quantidade == 0 && Aviso(pediuVisual, visualExecutada, motivo: null) is null;

    internal static string LinhaDaRepeticao(Guid destino, string? motivo) =>
        $"BUSCA {IdCurto.De(destino)} visual {Codigo.Limpo(motivo)} · segunda chance";

    internal static string LinhaFinal(Guid destino, int textuais, int fotos, bool pediuVisual, bool? visualExecutada, string? motivo)
    {
        string visual = !pediuVisual
            ? "nao-pedida"
            : visualExecutada switch
            {
                true => "sim",
                false => "nao",
                null => "nao-informada",
            };
        return string.Create(
            CultureInfo.InvariantCulture,
            $"BUSCA {IdCurto.De(destino)} final · textuais={textuais} · fotos={fotos} · visual={visual}/{Codigo.Limpo(motivo)}");
    }
}
