using System;
using System.Collections.Generic;

namespace LorsaNex.E2EE;

/// <summary>
/// O estado de segurança de um par: se ele pode falar cifrado, se a tela deve
/// mostrar um alarme e quais avisos acompanham a conta.
/// </summary>
public abstract record SegurancaDoPar
{
    /// <summary>Verdadeiro quando o par foi aceito e pode trocar dados cifrados.</summary>
    public bool PodeFalarCifrado => this is FixadoAutomaticamente or Reinstalado or AutorizadoPorEndosso;

    /// <summary>O que a tela precisa saber além do texto.</summary>
    public bool EhAlarme => this is BloqueadoChaveTrocada;

    /// <summary>O texto curto do aviso. Nulo quando o estado não tem nada a dizer.</summary>
    public string? Aviso => this switch
    {
        Reinstalado                  => "Reinstalado — protegido de novo",
        BloqueadoChaveTrocada        => "Identidade diferente da esperada — dados protegidos não serão trocados",
        EpocaRebaixada               => "Identidade desatualizada",
        _                            => null,
    };

    /// <summary>O aviso por extenso que acompanha a conta. Nulo quando não há aviso.</summary>
    public string? AvisoDetalhado => this switch
    {
        Reinstalado r =>
            $"Este aparelho foi reinstalado (época {r.De} → {r.Para}) e voltou a ser protegido automaticamente.",
        BloqueadoChaveTrocada =>
            "Este aparelho apresentou uma identidade diferente da esperada. O Valvotra não vai trocar dados protegidos com ele.",
        EpocaRebaixada =>
            "Este aparelho apresentou uma identidade desatualizada e não foi aceito.",
        _ => null,
    };

    /// <summary>
    /// Aplica o endosso ao material recebido, usando as fixações do livro quando houver;
    /// sem livro, nenhuma conta está confirmada.
    /// </summary>
    public static SegurancaDoPar Aplicar(
        MaterialPublico                                             material,
        Cofre                                                       cofre,
        IReadOnlyDictionary<string, Valvotra.Autorizacao.FixacaoDaConta>? fixacoesDoLivro = null)
        => PorEndosso(material, cofre, fixacoesDoLivro ?? new Dictionary<string, Valvotra.Autorizacao.FixacaoDaConta>());

    /// <summary>
    /// A decisão do endosso: o material só é autorizado se a conta já estava fixada no
    /// livro com a mesma chave de acordo e se a época anunciada agora não é maior do que
    /// a fixada. Caso contrário fica pendente de autorização. Um material inválido ou uma
    /// falha do cofre resulta em <see cref="SemMaterial"/>.
    /// </summary>
    internal static SegurancaDoPar PorEndosso(MaterialPublico material, Cofre cofre, IReadOnlyDictionary<string, Valvotra.Autorizacao.FixacaoDaConta> fixacoesDoLivro)
    {
        // Invalid material is rejected before the book is consulted, so it ends as SemMaterial,
        // never PendenteDeAutorizacao.
        if (!material.PareceValida)
            return new SemMaterial();

        // Aceito só se a conta está no livro, com a mesma chave e época igual ou menor.
        if (!fixacoesDoLivro.TryGetValue(material.Id, out var cada)
            || material.Epoca > cada.Epoca
            || cada.ChaveDeAcordo != Convert.ToBase64String(material.Chave))
            return new PendenteDeAutorizacao();

        // The vault is called only after all three checks pass. An ErroDoCofre downgrades the
        // result to SemMaterial, which cannot talk encrypted and raises no alarm. Any other
        // exception leaves this method.
        try { cofre.AutorizarAutomaticamente(material); }
        catch (ErroDoCofre) { return new SemMaterial(); }

        // This is the only outcome here for which PodeFalarCifrado is true.
        return new AutorizadoPorEndosso();
    }

    /// <summary>O material não é válido ou o cofre não conseguiu autorizá-lo.</summary>
    public sealed record SemMaterial : SegurancaDoPar;

    /// <summary>
    /// O material está inteiro e a autorização não veio — <b>não é alarme</b>.
    /// </summary>
    public sealed record PendenteDeAutorizacao : SegurancaDoPar;

    /// <summary>
    /// O material já estava confirmado no livro e foi autorizado sem prompt.
    /// </summary>
    public sealed record AutorizadoPorEndosso : SegurancaDoPar;

    /// <summary>
    /// Conta que ainda não tinha material confirmado e foi fixada automaticamente.
    /// </summary>
    public sealed record FixadoAutomaticamente : SegurancaDoPar;

    /// <summary>
    /// De and Para are the epochs before and after reinstalling, shown as "época 3 → 4" for De 3
    /// and Para 4. This state counts as able to talk encrypted.
    /// </summary>
    public sealed record Reinstalado(uint De, uint Para) : SegurancaDoPar;

    /// <summary>
    /// Identidade diferente da fixada.
    /// </summary>
    public sealed record BloqueadoChaveTrocada(uint Epoca) : SegurancaDoPar;

    /// <summary>
    /// The offered epoch is below the fixed one. It carries an Aviso, but EhAlarme stays false,
    /// because only BloqueadoChaveTrocada is an alarm. Neither number appears in the warning texts.
    /// </summary>
    public sealed record EpocaRebaixada(uint Fixada, uint Oferecida) : SegurancaDoPar;
}
