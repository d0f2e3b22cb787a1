namespace LorsaNex.Par;

/// <summary>Por onde correr a impressão de hoje, dado o que se sabe do arquivo e de onde ele está (§8.9 / §17.6).</summary>
internal static class EscolhaDoFluxo
{
    /// <summary>
    /// Both aliases equal Indisponivel, so neither a switch nor equality can tell them apart.
    /// </summary>
    internal enum Fluxo { Referencia, Transferencia, Indisponivel, ArquivoEstaEmOutroAparelho = Indisponivel, SoNoOutroAparelho = Indisponivel }

    /// <summary>A frase em bom português, que os dois lados repetem (§17.6) — uma só, para a página não dizer outra.</summary>
    internal const string PorQueNaoDa = "Este arquivo está em outro aparelho. Por enquanto, traga-o para este aparelho e mande imprimir de novo.";

    /// <summary>
    /// O arquivo é daqui → serve o que já está no disco (§9.1). Para os outros, a referência só vale se o dono
    /// declarado no registro é o destino — em qualquer outro caso a única via que não depende de sorte é parar
    /// (§11.9 e §17.6).
    /// </summary>
    internal static Fluxo Para(bool arquivoDaqui, string? dono, string? chave, string destino)
    {
        // A local file always takes Transferencia, whatever dono and chave hold.
        if (arquivoDaqui) return Fluxo.Transferencia;
        // Null or empty chave or dono gives Indisponivel. The ids are compared after lowercasing,
        // so dono "ABC" and destino "abc" give Referencia.
        return string.IsNullOrEmpty(chave) || string.IsNullOrEmpty(dono)
            || !string.Equals(IdDoFio.Canonico(dono), IdDoFio.Canonico(destino), StringComparison.Ordinal)
            ? Fluxo.Indisponivel
            : Fluxo.Referencia;
    }
}
