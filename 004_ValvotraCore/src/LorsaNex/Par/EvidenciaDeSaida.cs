namespace LorsaNex.Par;

/// <summary>As duas perguntas sobre a saida de paginas. Caminho puro, sem processo.</summary>
internal static class EvidenciaDeSaida
{
    /// <summary>So se afirma que nada saiu quando nenhuma pagina foi iniciada.</summary>
    internal static bool PodeAfirmarQueNadaSaiu(bool algumaPaginaIniciada) => !algumaPaginaIniciada;

    /// <summary>Se alguma pagina foi iniciada, o resultado e incerto.</summary>
    internal static bool DeveSerIncerto(bool algumaPaginaIniciada) => algumaPaginaIniciada;
}
