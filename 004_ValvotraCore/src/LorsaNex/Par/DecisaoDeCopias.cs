namespace LorsaNex.Par;

/// <summary>
/// Transforma o que o driver relata sobre copias em uma decisao de seguranca. Se o driver relata copias,
/// so uma copia exatamente e garantida; sem relato, so um dispositivo cujo maximo nao passa de uma copia garante.
/// </summary>
internal static class DecisaoDeCopias
{
    internal enum Veredito
    {
        /// <summary>O driver garante EXATAMENTE uma copia.</summary>
        Garantido,

        /// <summary>A copia unica nao esta garantida.</summary>
        NaoGarantido,
    }

    internal static Veredito Avaliar(bool driverRelataCopias, int copiasNoDriver, int maximoDoDispositivo)
    {
        // A reported count is final: only exactly 1 guarantees, so a report of 0 or 2 fails even
        // on a one-copy device.
        if (driverRelataCopias)
            return copiasNoDriver == 1 ? Veredito.Garantido : Veredito.NaoGarantido;

        // With no report, any maximum of 1 or less guarantees.
        return maximoDoDispositivo <= 1 ? Veredito.Garantido : Veredito.NaoGarantido;
    }
}
