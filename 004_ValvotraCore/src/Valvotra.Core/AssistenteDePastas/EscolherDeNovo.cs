/*
 * Classifies a re-pick: a blank choice is Cancelada, otherwise RegraDoAssistente.MesmaPasta
 * compares it with the old folder.
 */
namespace Valvotra.Core.AssistenteDePastas;

internal static class RegraDeEscolherDeNovo
{
    internal static EscolhaDeNovo Comparar(string? antiga, string? escolhida)
        => string.IsNullOrWhiteSpace(escolhida)
            ? EscolhaDeNovo.Cancelada
            : RegraDoAssistente.MesmaPasta(antiga, escolhida!)
                ? EscolhaDeNovo.MesmaPasta
                : EscolhaDeNovo.OutraPasta;
}
