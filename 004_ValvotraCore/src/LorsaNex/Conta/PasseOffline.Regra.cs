using System;
using System.Linq;

namespace LorsaNex.Conta
{
    // Uma leitura do tempo: o relógio de parede (RelogioS), o contador
    // monótono desta partida (MonotonicoS) e a identificação da partida.
    internal readonly record struct ObservacaoDoTempo(long RelogioS, long MonotonicoS, string Partida);

    // A decisão sobre o passe de um (conta, aparelho) neste aparelho.
    // Valido traz o passe já recalculado com o tempo gasto offline — é o que
    // se guarda. Ausente = nunca houve passe neste aparelho.
    internal readonly record struct AvaliacaoDoPasse(SituacaoDoPasse Situacao, PasseOffline Passe)
    {
        internal bool Valido => Situacao == SituacaoDoPasse.Valido;

        /// <summary>
        /// With no pass the remaining time is 0.
        /// </summary>
        internal long RestanteS => Passe is null ? 0 : RegraDoPasseOffline.RestanteS(Passe);
    }

    internal static class RegraDoPasseOffline
    {
        // Prazo de validade do passe em segundos: 30 dias.
        internal const long PrazoS = 30L * 24 * 3600;

        // Recuo tolerado do relógio de parede antes de dar o relógio por
        // inconsistente.
        internal const long ToleranciaDoRelogioS = 5L * 60;

        internal const string TituloModoOffline = "Modo offline";
        internal const string AguardandoConexao = "Aguardando conexão";
        internal const string Reconectando = "Reconectando…";
        internal const string TituloVencido = "Autorização offline vencida";

        internal const string CatalogosIndisponiveis = "Catálogos de outros aparelhos indisponíveis até reconectar";
        internal const string TextoCatalogosIndisponiveis = "Os catálogos de outros aparelhos só voltam a ser consultados depois que o Valvotra se conectar à internet e revalidar a sua conta. Os arquivos e os índices deste aparelho continuam disponíveis, e nada foi apagado.";

        // O passe de um aparelho que acabou de se validar na rede: 0 s de
        // modo offline gastos, e a âncora da medição é a observação de agora.
        internal static PasseOffline Emitir(string conta, string aparelho, long validadoEmS, ObservacaoDoTempo agora)
            => new(conta, aparelho, validadoEmS, 0, agora.RelogioS, agora.MonotonicoS, agora.Partida);

        // O que falta do prazo de 30 dias.
        internal static long RestanteS(PasseOffline passe)
            => Math.Max(0, PrazoS - passe.ConsumidoS);

        // Avalia o passe lido do arquivo e soma ao consumido o tempo passado
        // desde a última leitura. Passe sem Aparelho é de arquivo antigo.
        internal static AvaliacaoDoPasse Avaliar(PasseOffline passe, string conta, string aparelho, ObservacaoDoTempo agora)
        {
            if (passe is null)
                return new AvaliacaoDoPasse(SituacaoDoPasse.Ausente, null);
            // Sem conta nenhum passe vale.
            if (string.IsNullOrEmpty(conta) || !string.Equals(passe.Conta, conta, StringComparison.Ordinal))
                return new AvaliacaoDoPasse(SituacaoDoPasse.DeOutraConta, passe);
            var migracao = false;
            if (!string.IsNullOrEmpty(passe.Aparelho))
            {
                // The device match ignores case, but the account match above is exact (ordinal).
                if (string.IsNullOrEmpty(aparelho)
                    || !string.Equals(passe.Aparelho, aparelho, StringComparison.OrdinalIgnoreCase))
                    return new AvaliacaoDoPasse(SituacaoDoPasse.DeOutraConta, passe);
            }
            // Passe sem aparelho passa a levar o aparelho atual, quando conhecido.
            else if (!string.IsNullOrEmpty(aparelho))
                migracao = true;
            // An expired pass is returned as read, without new anchors. It is never renewed here.
            if (passe.ConsumidoS >= PrazoS)
                return new AvaliacaoDoPasse(SituacaoDoPasse.Vencido, passe);
            long gastoS;
            if (MesmaPartida(passe, agora))
            {
                // Na mesma partida conta o maior avanço entre o contador
                // monótono e o relógio de parede.
                gastoS = Math.Max(agora.MonotonicoS - passe.MonotonicoS, agora.RelogioS - passe.RelogioS);
            }
            else
            {
                // Nova partida: o contador monótono recomeçou do zero.
                if (agora.RelogioS - agora.MonotonicoS + ToleranciaDoRelogioS < passe.RelogioS)
                    // O relógio de parede recuou para antes da última leitura.
                    return new AvaliacaoDoPasse(SituacaoDoPasse.RelogioInconsistente, passe);
                // A new boot restarts the monotonic counter, so its current value is time since
                // boot. The larger of that and the wall-clock delta counts. For example, last
                // reading 10000, now RelogioS 9800 and MonotonicoS 100: the check above gives 9700
                // + 300, not below 10000, so gasto is max(-200, 100) = 100.
                gastoS = Math.Max(agora.RelogioS - passe.RelogioS, agora.MonotonicoS);
            }
            // A negative gasto adds nothing, so ConsumidoS never decreases. The total is capped at
            // PrazoS.
            var consumidoS = Math.Min(PrazoS, passe.ConsumidoS + Math.Max(0, gastoS));
            // A leitura de agora é guardada: o próximo intervalo mede a partir dela.
            var renovado = passe with
            {
                Aparelho = migracao ? aparelho : passe.Aparelho,
                ConsumidoS = consumidoS, RelogioS = agora.RelogioS,
                MonotonicoS = agora.MonotonicoS, Partida = agora.Partida,
            };
            // The pass can expire during this evaluation. Even then the renewed pass is returned
            // with Vencido.
            return new AvaliacaoDoPasse(
                consumidoS >= PrazoS ? SituacaoDoPasse.Vencido : SituacaoDoPasse.Valido,
                renovado);
        }

        // True se a última leitura veio desta mesma partida: o contador
        // monótono não recuou e a partida coincide, ou falta de um dos lados.
        private static bool MesmaPartida(PasseOffline passe, ObservacaoDoTempo agora)
            => agora.MonotonicoS >= passe.MonotonicoS
               && (string.IsNullOrEmpty(passe.Partida)
                   || string.IsNullOrEmpty(agora.Partida)
                   || string.Equals(passe.Partida, agora.Partida, StringComparison.Ordinal));

        // A última validação na nuvem, no fuso dado ou no local.
        internal static string UltimaValidacao(long validadoEmS, TimeZoneInfo fuso = null)
        {
            // FromUnixTimeSeconds throws for seconds outside the DateTimeOffset range.
            var local = TimeZoneInfo.ConvertTime(
                DateTimeOffset.FromUnixTimeSeconds(validadoEmS), fuso ?? TimeZoneInfo.Local);
            // Day and month only, with no year.
            return $"Última validação: {local.Day:00}/{local.Month:00} às {local.Hour:00}:{local.Minute:00}";
        }

        internal static string Restante(long restanteS)
        {
            // Integer division truncates. 90000 s gives "resta 1 dia", and 3599 s falls through to
            // "resta menos de 1 hora".
            var dias = restanteS / 86400;
            if (dias >= 1)
                return dias == 1 ? "resta 1 dia" : $"restam {dias} dias";
            var horas = restanteS / 3600;
            if (horas >= 1)
                return horas == 1 ? "resta 1 hora" : $"restam {horas} horas";
            return "resta menos de 1 hora";
        }

        /// <summary>
        /// The remaining time is shown only for Valido. Every other situation shows the
        /// unavailable-catalogs text.
        /// </summary>
        internal static string Faixa(AvaliacaoDoPasse avaliacao, TimeZoneInfo fuso = null)
            => avaliacao.Valido && avaliacao.Passe is { } passe
                ? $"{TituloModoOffline} · {UltimaValidacao(passe.ValidadoEmS, fuso)} · "
                  + $"catálogos de outros aparelhos: {Restante(RestanteS(passe))}"
                : $"{TituloModoOffline} · {CatalogosIndisponiveis}";
    }
}
