using Valvotra.Autorizacao;

namespace Valvotra.Core.Apresentacao;

/// <summary>
/// Quais dos botões de uma linha valem, dado o tipo da linha e se o usuário
/// é o autorizado. Quem não é o autorizado não tem botão nenhum.
/// </summary>
public readonly record struct EstadoDosBotoes(bool Autorizar, bool Negar, bool Remover)
{
    /// <summary>
    /// Checked first, so for a non-authorized user the line type never matters.
    /// </summary>
    public static EstadoDosBotoes De(TipoDeLinha tipo, bool souAutorizado)
    {
        if (!souAutorizado)
        {
            return new EstadoDosBotoes(false, false, false);
        }

        // Only Pendente and Autorizado lines get buttons. NaoAprovavel and any other type get none
        // here, and PodeDispensar decides dismissal.
        return tipo switch
        {
            TipoDeLinha.Pendente => new EstadoDosBotoes(Autorizar: true, Negar: true, Remover: false),
            TipoDeLinha.Autorizado => new EstadoDosBotoes(Autorizar: false, Negar: false, Remover: true),
            _ => new EstadoDosBotoes(false, false, false)
        };
    }

    /// <summary>
    /// Se a linha pode ser dispensada: só pelo autorizado e só quando a linha
    /// é de uma pasta que não pode ser aprovada.
    /// </summary>
    public static bool PodeDispensar(TipoDeLinha tipo, bool souAutorizado)
    {
        return souAutorizado && tipo == TipoDeLinha.NaoAprovavel;
    }
}
