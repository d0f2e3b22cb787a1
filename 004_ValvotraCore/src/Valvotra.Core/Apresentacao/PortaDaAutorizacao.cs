/*
 * Decides whether the device-authorization screen may open and turns the outcome into a title and
 * message to show. Decidir checks its five conditions in a fixed order and returns only the first
 * one that fails, which Frase then maps to text.
 */
namespace Valvotra.Core.Apresentacao;

public static class PortaDaAutorizacao
{
    public static MotivoDaPorta Decidir(bool temConta, bool temIdentificadores, bool livroAbriu,
        bool temChaveDeAssinatura, bool materialCoerente)
    {
        // The order sets which message wins: with no account and no signing key at once, the
        // result is SemConta, so the earliest blocker is reported first.
        if (!temConta) return MotivoDaPorta.SemConta;
        if (!temIdentificadores) return MotivoDaPorta.SemIdentificadores;
        if (!livroAbriu) return MotivoDaPorta.LivroNaoAbriu;
        if (!temChaveDeAssinatura) return MotivoDaPorta.SemChaveDeAssinatura;
        if (!materialCoerente) return MotivoDaPorta.MaterialIncompleto;
        return MotivoDaPorta.Aberta;
    }

    /// <summary>
    /// Aberta yields two empty strings because there is nothing to show, and any value not listed
    /// falls to a generic message under the same title.
    /// </summary>
    public static (string Titulo, string Mensagem) Frase(MotivoDaPorta motivo) => motivo switch
    {
        MotivoDaPorta.Aberta => (string.Empty, string.Empty),
        MotivoDaPorta.SemConta =>
            ("Aparelhos", "Esta janela ainda não carregou a sua conta.\n\nFeche e abra o Valvotra de novo."),
        MotivoDaPorta.SemIdentificadores =>
            ("Aparelhos", "A sua conta ainda está terminando de carregar neste computador.\n\nEspere alguns segundos e clique de novo."),
        MotivoDaPorta.LivroNaoAbriu =>
            ("Aparelhos",
             "Não foi possível abrir o livro de autorização deste computador.\n\nSe o Valvotra estiver aberto em outra janela, feche-a e tente de novo. Nenhum dado foi apagado."),
        MotivoDaPorta.SemChaveDeAssinatura =>
            ("Aparelhos",
             "Não foi possível usar a chave de segurança deste computador.\n\nEntre na conta de novo e abra esta janela outra vez."),
        MotivoDaPorta.MaterialIncompleto =>
            ("Aparelhos",
             "A identidade deste computador ainda não está completa nesta conta.\n\nEntre na conta com rede e abra esta janela de novo: o Valvotra publica o material de segurança na abertura, e o livro de autorização só pode começar depois disso."),
        _ => ("Aparelhos", "Não foi possível abrir a lista de aparelhos agora.")
    };
}
