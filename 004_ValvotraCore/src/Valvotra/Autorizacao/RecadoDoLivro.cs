namespace Valvotra.Autorizacao;

/// <summary>
/// Transforma o retorno bruto do livro em recado para a pessoa.
///
/// POR QUE EXISTE
/// --------------
/// O gravador devolve o código bruto (<c>ok-autorizado</c> e as variantes de recusa). Mostrar isso na tela
/// é injusto — diz COMO falhou e não O QUE aconteceu nem o que fazer agora. Mas o código bruto é exatamente o que
/// o time de suporte precisa para diagnosticar, então ele não pode simplesmente desaparecer:
/// o recado carrega o bruto junto.
///
/// De quebra, isto é onde a REGRA DE REPETIÇÃO mora. Várias quedas deixam uma decisão gravada no disco e o envio
/// para o servidor pendente — e avisar "tente outra vez" nesses casos faz a pessoa repetir uma
/// ação idempotente e achar que foi feita duas vezes. A regra certa:
///
/// * <em>A decisão já está neste aparelho</em> → não se repete NADA. O envio é refeito na próxima
///   sincronização.
/// * <em>A recusa é definitiva</em> → repetir não muda nada. Mandar de novo é a mesma conta refeita.
/// * <em>A gravação não foi confirmada</em> → aí sim repetir pode ajudar, e o recado diz para conferir antes.
/// </summary>
public static class RecadoDoLivro
{
    /// <summary>
    /// Traduz o retorno bruto. Quando o retorno traz algo além do código, há decisão local pendente de
    /// publicação, e o detalhe ganha o aviso de que o envio será refeito.
    /// </summary>
    public static Recado Para(string bruto)
    {
        // The code is the text before the first space. "ok-autorizado pendente" gives
        // "ok-autorizado". An empty string gives "", and a leading space also gives "", which
        // falls to the default branch.
        string codigo = bruto.Split(' ')[0];
        // Any extra text after the code, even a single trailing space, marks publication as
        // pending.
        bool publicacaoPendente = bruto != codigo;
        // Only recusado-falha-de-gravacao, duravel-indeterminado, recusado-recuperacao-necessaria,
        // indisponivel and unknown codes get PodeAjudar. The ok codes and idempotente get
        // NaoSeAplica, and every other refusal gets NaoAdianta. An unknown code shows the raw text
        // as its title with an empty detail. Two code pairs share a message: the conta/raiz pair
        // and the epoca pair.
        return codigo switch
        {
            "ok-autorizado" => Montar("Aparelho autorizado.", "Ele entra na conta assim que sincronizar.",
                bruto, publicacaoPendente, Repetir.NaoSeAplica),
            "ok-negado" => Montar("Pedido negado.", "Este pedido não vale mais. O aparelho pode pedir autorização de novo quando quiser, e o pedido novo aparece nesta lista.",
                bruto, publicacaoPendente, Repetir.NaoSeAplica),
            "ok-removido" => Montar("Aparelho removido.", "Ele perde o acesso. Pedir de novo é permitido, e o endosso antigo continua sem valor.",
                bruto, publicacaoPendente, Repetir.NaoSeAplica),
            "idempotente" => Montar("Esta decisão já tinha sido tomada.", "Nada mudou, e nada foi duplicado.",
                bruto, publicacaoPendente, Repetir.NaoSeAplica),
            // O pedido foi feito sob outra decisão nesta mesma conta e aprová-lo não teria efeito.
            // A saída certa é pedir de novo.
            "recusado-decisao-sem-efeito" => Montar("Este pedido está desatualizado.",
                "Ele foi feito antes da última mudança nesta conta, e aprová-lo agora não teria efeito. No outro aparelho, clique em \"Solicitar nova autorização\": o pedido novo aparece aqui e pode ser aprovado.",
                bruto, publicacaoPendente, Repetir.NaoAdianta),
            // Já existe decisão para este pedido. Mesma saída do recusado-decisao-sem-efeito.
            "recusado-alvo-lapidado" => Montar("Esta decisão já foi tomada.",
                "Já existe uma resposta registrada para este pedido. No outro aparelho, clique em \"Solicitar nova autorização\" — o pedido novo aparece aqui e pode ser aprovado.",
                bruto, publicacaoPendente, Repetir.NaoAdianta),
            "recusado-nao-sou-autorizado" => Montar("Este aparelho não pode decidir.",
                "Só um aparelho já autorizado nesta conta autoriza outro. Use um que já esteja na lista de autorizados.",
                bruto, publicacaoPendente, Repetir.NaoAdianta),
            "recusado-sem-conta" => Montar("Esta conta ainda não tem livro de autorização.",
                "Inicie a proteção num aparelho antes de autorizar outros.", bruto, publicacaoPendente, Repetir.NaoAdianta),
            "recusado-auto-endosso" => Montar("Um aparelho não autoriza a si mesmo.",
                "Decida a partir de outro aparelho da conta.", bruto, publicacaoPendente, Repetir.NaoAdianta),
            "recusado-solicitacao-desconhecida" => Montar("Este pedido não está mais na caixa.",
                "Ele pode ter sido decidido em outro aparelho. Sincronize para ver a lista atual.",
                bruto, publicacaoPendente, Repetir.NaoAdianta),
            "recusado-conta-ja-existe" or "recusado-raiz-ja-existe" => Montar("Esta conta já tem livro de autorização.",
                "Peça autorização em vez de iniciar a proteção de novo.", bruto, publicacaoPendente, Repetir.NaoAdianta),
            // Dados ambíguos merecem aviso próprio.
            "recusado-ancora-ambigua" => Montar("O histórico desta conta está ambíguo.",
                "Há mais de uma raiz possível no livro, e escolher uma seria adivinhar. Nada foi alterado.", bruto, publicacaoPendente, Repetir.NaoAdianta),
            "recusado-ancora-divergente" => Montar("Um evento não confere com a raiz fixada.",
                "Ele foi recusado na entrada e nada foi gravado.", bruto, publicacaoPendente, Repetir.NaoAdianta),
            "recusado-migracao-necessaria" => Montar("O livro deste aparelho ainda está no formato antigo.",
                "Ele precisa ser migrado antes de qualquer decisão. Nada foi alterado.", bruto, publicacaoPendente, Repetir.NaoAdianta),
            // A época do aparelho chegou ao teto; a mensagem diz a ação humana (nova identidade), não o
            // mecanismo.
            "epoca-indisponivel" or "recusado-epoca-no-maximo" => Montar("Não é possível pedir autorização a partir deste aparelho.",
                "O histórico deste aparelho nesta conta chegou ao limite, e não há como registrar um pedido novo. Nenhum pedido foi enviado. Para usar esta conta aqui, o aparelho precisa de uma identidade nova.",
                bruto, publicacaoPendente, Repetir.NaoAdianta),
            "recusado-falha-de-gravacao" => Montar("Não foi possível gravar no disco.",
                "Nada foi alterado. Tente de novo.", bruto, publicacaoPendente, Repetir.PodeAjudar),
            "duravel-indeterminado" => Montar("A gravação não pôde ser confirmada.",
                "Pode ter sido gravada ou não. Sincronize e confira antes de repetir.", bruto, publicacaoPendente, Repetir.PodeAjudar),
            "recusado-recuperacao-necessaria" => Montar("O livro local precisa de recuperação.",
                "Uma gravação anterior ficou pela metade. O aplicativo tenta recuperar sozinho ao abrir.",
                bruto, publicacaoPendente, Repetir.PodeAjudar),
            "indisponivel" => Montar("Sem resposta do servidor.",
                "Nada foi alterado. Tente de novo quando houver rede.", bruto, publicacaoPendente, Repetir.PodeAjudar),
            _ => Montar(bruto, "", bruto, publicacaoPendente, Repetir.PodeAjudar),
        };
    }

    /// <summary>
    /// The pending-publication notice is appended for every code, refusals included, whenever bruto
    /// has text after the code. For example, "recusado-auto-endosso x" still gets the "envio será
    /// refeito" sentence.
    /// </summary>
    private static Recado Montar(string titulo, string detalhe, string bruto, bool publicacaoPendente, Repetir repetir)
        => new(titulo, publicacaoPendente
            ? $"{detalhe} A decisão já está gravada aqui; o envio será refeito na próxima sincronização."
            : detalhe, bruto, repetir);

    /// <param name="Titulo">Frase curta em português: a manchete.</param>
    /// <param name="Detalhe">O que fazer agora. Vazio quando o título já basta.</param>
    /// <param name="Codigo">O retorno bruto, para suporte.</param>
    /// <param name="Repetir">Se repetir a ação ajuda, atrapalha ou não se aplica.</param>
    public sealed record Recado(string Titulo, string Detalhe, string Codigo, Repetir Repetir)
    {
        /// <summary>O recado em uma linha: título, e o detalhe quando existe.</summary>
        public string Linha => Detalhe.Length > 0 ? $"{Titulo} {Detalhe}" : Titulo;
    }

    /// <summary>
    /// PodeAjudar is the first member, so default(Repetir) is PodeAjudar. Reordering the members
    /// changes what an unset value means.
    /// </summary>
    public enum Repetir
    {
        /// <summary>Na dúvida, repetir pode ajudar (queda sem resposta).</summary>
        PodeAjudar,
        /// <summary>Repetir é a mesma ação recusada — não muda nada.</summary>
        NaoAdianta,
        /// <summary>A decisão já está gravada neste aparelho; não se repete nada.</summary>
        NaoSeAplica,
    }
}
