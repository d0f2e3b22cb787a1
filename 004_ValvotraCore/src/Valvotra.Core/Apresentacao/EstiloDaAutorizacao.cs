using Valvotra.Autorizacao;

namespace Valvotra.Core.Apresentacao;

/// <summary>
/// Cor e rótulo que identificam o estado de um aparelho dentro de uma pasta.
/// </summary>
public static class EstiloDaAutorizacao
{
    public const string TextoPendente = "Pendente de autorização";
    public const string TextoAutorizado = "Autorizado";
    public const string TextoNaoAprovavel = "Não pode ser aprovado";

    /// <summary>
    /// A type outside the three known ones gets a Neutro style with no text or marker, not an
    /// exception.
    /// </summary>
    public static EstiloDeEstado DaLinha(TipoDeLinha tipo) => tipo switch
    {
        TipoDeLinha.Pendente => new EstiloDeEstado(
            TextoPendente,
            "!",
            TomDoEstado.Atencao),
        TipoDeLinha.Autorizado => new EstiloDeEstado(
            TextoAutorizado,
            "✓",
            TomDoEstado.Sucesso),
        TipoDeLinha.NaoAprovavel => new EstiloDeEstado(
            TextoNaoAprovavel,
            "—",
            TomDoEstado.Neutro),
        _ => new EstiloDeEstado("", "", TomDoEstado.Neutro)
    };

    /// <summary>
    /// O tom do estado da tela. Antes de sincronizar, ou quando a
    /// autorização está indisponível, o tom é o Neutro.
    /// </summary>
    public static TomDoEstado DoEstado(EstadoDaTela estado, bool jaSincronizou)
    {
        // Before sync or while unavailable, this overrides every other flag, even SouAutorizado.
        if (!jaSincronizou || estado.Indisponivel is not null)
        {
            return TomDoEstado.Neutro;
        }

        if (estado.SouAutorizado)
        {
            return TomDoEstado.Sucesso;
        }

        // Checked after SouAutorizado, so an authorized user never gets Perigo.
        if (estado.FuiRemovido)
        {
            return TomDoEstado.Perigo;
        }

        return estado.PodeSolicitar ? TomDoEstado.Atencao : TomDoEstado.Neutro;
    }

    /// <summary>
    /// A cor de um tom na paleta calibrada.
    /// </summary>
    public static (byte Red, byte Green, byte Blue) Cor(TomDoEstado tom) => tom switch
    {
        TomDoEstado.Atencao => (255, 179, 64),
        TomDoEstado.Sucesso => (52, 199, 89),
        TomDoEstado.Perigo => (255, 105, 97),
        _ => (184, 184, 189)
    };

    /// <summary>
    /// A razão de contraste entre duas cores, pela fórmula de luminância
    /// relativa do WCAG.
    /// </summary>
    public static double Contraste((byte Red, byte Green, byte Blue) a, (byte Red, byte Green, byte Blue) b)
    {
        var la = Luminancia(a);
        var lb = Luminancia(b);
        // The order of a and b does not matter. The 0.05 offset keeps black finite: white on black
        // gives 1.05 / 0.05 = 21, the maximum, and equal colours give 1.
        return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
    }

    private static double Luminancia((byte Red, byte Green, byte Blue) c)
    {
        static double Canal(byte v)
        {
            var s = v / 255d;
            // Linearizes an sRGB channel using the WCAG 0.03928 cut-off, so 0 maps to 0 and 255
            // maps to 1.
            return s <= 0.03928 ? s / 12.92 : Math.Pow((s + 0.055) / 1.055, 2.4);
        }

        return (0.2126 * Canal(c.Red)) + (0.7152 * Canal(c.Green)) + (0.0722 * Canal(c.Blue));
    }
}
