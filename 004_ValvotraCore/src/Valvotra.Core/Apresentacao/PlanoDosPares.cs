/*
 * Decides from the last read of the device list whether a peer's request is served, refused or
 * needs a fresh read. Decidir checks, in order: a missing server function, an empty or undated
 * list, a stale list, and then the requester's id in "d" format, ignoring case. ForaDaLista
 * handles a requester that is not in the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Valvotra.Core.Apresentacao;

/// <summary>Decide, com a última leitura da lista dos aparelhos, se um par é
/// atendido, recusado ou se a lista deve ser lida de novo.</summary>
public static class PlanoDosPares
{
    public const string ListaDesconhecida = "lista_desconhecida";

    public static readonly TimeSpan Validade = PermissaoDoUsoRemoto.Validade;
    public static readonly TimeSpan IntervaloDaReleitura = PermissaoDoUsoRemoto.IntervaloMinimo;

    public static DecisaoDoPar Decidir(LeituraDosPares leitura, string pedinte, DateTimeOffset agora)
    {
        if (leitura.Falha == FalhaDaPerguntaDoUsoRemoto.FuncaoInexistente)
            return DecisaoDoPar.Atende("servidor_antigo");

        // Rereading is allowed if no attempt is recorded, if the last attempt is at least
        // IntervaloDaReleitura old, or if its time lies in the future.
        bool podeReler = leitura.TentadaEm is not { } tentada
                         || agora - tentada >= IntervaloDaReleitura
                         || tentada > agora;

        if (leitura.Lista is not { Count: > 0 } lista || leitura.LidaEm is not { } lida)
            return DecisaoDoPar.Atende(ListaDesconhecida);

        // Lista vencida (ou com data no futuro): só vale reler.
        if (agora - lida > Validade || lida > agora + Validade)
            return podeReler ? DecisaoDoPar.Reler : DecisaoDoPar.Atende(ListaDesconhecida);

        // An active device is still served from an aging list; a fresh read only takes the place
        // of a refusal.
        bool releitura = podeReler && (agora - lida > IntervaloDaReleitura || lida > agora);

        foreach (var aparelho in lista)
        {
            if (!string.Equals(aparelho.ValvotraId.ToString("d"), pedinte, StringComparison.OrdinalIgnoreCase))
                continue;

            if (aparelho.Ativo)
                return DecisaoDoPar.Atende(aparelho.Motivo ?? "dentro_do_limite");
            if (releitura)
                return DecisaoDoPar.Reler;
            return DecisaoDoPar.Recusa(aparelho.Motivo ?? "fora_do_plano");
        }

        if (releitura)
            return DecisaoDoPar.Reler;
        return ForaDaLista(lista);
    }

    private static DecisaoDoPar ForaDaLista(IReadOnlyList<AparelhoNoPlano> lista)
    {
        if (lista.Any(a => a.Motivo is "modelo_comercial_desligado" or "conta_isenta"))
            return DecisaoDoPar.Atende("nao_registrado");

        // If no entry has a positive limit, or fewer devices than the limit are listed, the
        // requester is served; for example, with a limit of 3 and 2 devices listed, it is served.
        int limite = EscolhaDeAparelhos.Limite(lista);
        if (limite <= 0 || lista.Count < limite)
            return DecisaoDoPar.Atende("nao_registrado");

        return DecisaoDoPar.Recusa("limite_de_aparelhos");
    }

    /// <summary>
    /// Only the first 8 characters of the requester go into the log line.
    /// </summary>
    public static string LinhaDoDiario(string pedinte, string motivo) =>
        $"PLANO DOS PARES · recusado {(pedinte.Length <= 8 ? pedinte : pedinte.Substring(0, 8))} ({motivo})";
}
