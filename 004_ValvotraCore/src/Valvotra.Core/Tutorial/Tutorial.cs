namespace Valvotra.Core.Tutorial;

/// <summary>Um passo do tutorial: o que sinalizar, o que dizer e, se preciso, onde cabe a caixa.</summary>
/// <param name="Alvo">O elemento sinalizado pelo halo.</param>
/// <param name="Titulo">A chamada curta da caixa.</param>
/// <param name="Texto">A explicação pedida pelo primeiro contato.</param>
/// <param name="Preferencia">
/// Os lados em que a caixa prefere ficar, na ordem; vazia quando não importa.
/// </param>
internal sealed record PassoDoTutorial(
    AlvoDoPasso Alvo,
    string Titulo,
    string Texto,
    IReadOnlyList<LadoDaCaixa> Preferencia);

/// <summary>Os oito passos do primeiro contato, na ordem do usuário ler.</summary>
internal static class PassosDoTutorial
{
    /// <summary>Todos os passos, na ordem de leitura.</summary>
    internal static readonly IReadOnlyList<PassoDoTutorial> Todos =
    [
        new(AlvoDoPasso.BoasVindas, "Boas-vindas ao Valvotra",
            "O Valvotra encontra seus arquivos e fotos pelo nome e pelo conteúdo, neste computador e nos seus outros " +
            "aparelhos. Em poucos passos, mostramos onde fica cada coisa.",
            []),
        new(AlvoDoPasso.AdicionarPasta, "Fotos e pastas",
            "Para o Valvotra encontrar seus arquivos, você precisa adicionar as pastas desejadas em Adicionar " +
            "pasta, inclusive as das suas fotos. Ele só procura no que você disponibilizar.",
            [LadoDaCaixa.Direita, LadoDaCaixa.Abaixo]),
        new(AlvoDoPasso.Indexacao, "A indexação acontece sozinha",
            "Depois de adicionar, o Valvotra lê as fotos e os arquivos para poder encontrá-los. O progresso aparece " +
            "no rodapé da janela — por exemplo, “Lendo Documentos — 120 processados”.",
            [LadoDaCaixa.Acima]),
        new(AlvoDoPasso.Autorizacao, "Outros aparelhos",
            "Para buscar também no celular ou em outro computador, instale o Valvotra nele e entre com a mesma " +
            "conta. O pedido aparece em Aparelhos e autorização, e você decide em Autorizar.",
            [LadoDaCaixa.Direita, LadoDaCaixa.Acima]),
        new(AlvoDoPasso.Aparelhos, "Escolha onde procurar",
            "Clique em um aparelho para marcá-lo ou desmarcá-lo. Para procurar em vários, marque cada um: a busca " +
            "acontece em todos os marcados.",
            [LadoDaCaixa.Abaixo]),
        new(AlvoDoPasso.Busca, "Busque seus arquivos",
            "Digite uma palavra do nome ou do conteúdo e pressione Enter: os resultados aparecem logo abaixo. Todos, " +
            "Documentos e Fotos filtram o que aparece.",
            [LadoDaCaixa.Abaixo]),
        new(AlvoDoPasso.Explorar, "Explore sem digitar",
            "Explorar mostra o que o Valvotra acompanha — Recentes, Fotos, Arquivos, Pastas — neste computador e " +
            "nos seus outros aparelhos.",
            [LadoDaCaixa.Direita, LadoDaCaixa.Acima]),
        new(AlvoDoPasso.Privacidade, "Privacidade e transferências",
            "Seus arquivos permanecem nos seus aparelhos. As transferências autorizadas são protegidas por " +
            "criptografia.",
            [LadoDaCaixa.Acima])
    ];
}

/// <summary>O roteiro do tutorial como estado puro: que passo está na tela, por qual motivo terminou.</summary>
/// <remarks>
/// Não sabe desenhar, localizar nem gravar nada. Isso mantém testável, sem a janela, a parte que precisa estar
/// certa: que "Próximo" no último passo conclui, que Esc encerra em qualquer passo e guarda onde parou, e que o
/// fim só vale uma vez.
/// </remarks>
internal sealed partial class NavegacaoDoTutorial
{
    internal NavegacaoDoTutorial(int total)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(total, 1);
        Total = total;
    }

    /// <summary>Quantos passos o roteiro tem.</summary>
    internal int Total { get; }

    /// <summary>O passo atual, do 0 a <c>Total - 1</c>.</summary>
    internal int Indice { get; private set; }

    /// <summary>Por que o tutorial terminou; <see langword="null"/> enquanto o passo está na tela.</summary>
    internal FimDoTutorial? Fim { get; private set; }

    /// <summary>Há passo anterior para voltar.</summary>
    internal bool PodeVoltar => !Encerrado && Indice > 0;

    /// <summary>O passo atual é o último — e então o botão de avançar conclui.</summary>
    internal bool EhUltimo => Indice == Total - 1;

    /// <summary>O rótulo do botão de avançar: "Concluir" no último passo, "Próximo" nos demais.</summary>
    internal string RotuloDoAvanco => EhUltimo ? "Concluir" : "Próximo";

    /// <summary>O texto que indica o avanço no tutorial.</summary>
    internal string Contagem => $"Passo {Indice + 1} de {Total}";

    /// <summary>Passa ao próximo passo; no último, conclui o tutorial. <see langword="false"/> se já terminou.</summary>
    internal bool Avancar()
    {
        if (Encerrado)
        {
            return false;
        }

        if (EhUltimo)
        {
            Fim = FimDoTutorial.Concluido;
        }
        else
        {
            Indice++;
        }

        return true;
    }

    /// <summary>
    ///     Volta ao passo anterior. <see langword="false"/> se não há para onde voltar: já terminou ou está no
    ///     primeiro.
    /// </summary>
    internal bool Voltar()
    {
        if (!PodeVoltar)
        {
            return false;
        }

        Indice--;
        return true;
    }

    /// <summary>
    ///     Encerra o tutorial por <paramref name="fim" />, guardando o passo em que estava. <see langword="false"/>
    ///     se já tinha terminado.
    /// </summary>
    internal bool Encerrar(FimDoTutorial fim)
    {
        if (Encerrado)
        {
            return false;
        }

        Fim = fim;
        return true;
    }
}
