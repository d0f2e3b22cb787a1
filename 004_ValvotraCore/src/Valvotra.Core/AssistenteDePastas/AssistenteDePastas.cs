namespace Valvotra.Core.AssistenteDePastas;

using LorsaNex.Walking;
using Valvotra.Core.Tutorial;

// Os complementos do assistente.

// Os nomes dos textos. São constantes porque os dois lados usam os mesmos textos: não
// estão dentro do bloco que cada sistema tem, para servirem aos dois juntos.
internal static class TextosDoAssistente
{
    internal const string TituloDaJanela = "Escolher pastas";
    internal const string TituloDaTela1 = "Onde estão seus arquivos?";
    internal const string FraseDaTela1 = "Escolha as pastas em que o Valvotra vai procurar. Ele lê os arquivos para encontrá-los, mas não copia, não muda e não apaga nada.";
    internal const string JaEstaNaLista = "já está na lista";
    internal const string EscolherOutraPasta = "Escolher outra pasta…";
    internal const string Continuar = "Continuar";
    internal const string PularPorEnquanto = "Pular por enquanto";
    internal const string VocePodeEscolherDepois = "Você pode escolher depois em Pastas deste computador.";
    internal const string TituloDaTela2 = "Pastas escolhidas";
    internal const string SubpastasTambemEntram = "As subpastas também entram.";
    internal const string AdicionarOutraPasta = "Adicionar outra pasta";
    internal const string ComecarAIndexacao = "Começar a indexação";
    internal const string VoltarEAlterar = "Voltar e alterar a seleção";
    internal const string NenhumaPastaEscolhida = "Nenhuma pasta foi escolhida.";
    internal const string PastaJaEstavaNaLista = "Esta pasta já estava na lista.";
    internal const string PastaProtegida = "Esta pasta guarda os dados internos do Valvotra e não pode ser compartilhada.";
    internal const string DescricaoDoSeletor = "Escolha uma pasta para o Valvotra acompanhar";
    internal const string PastaIndisponivel = "Não foi possível abrir esta pasta. Escolha-a de novo.";
    internal const string PastaNaoDisponivelAgora = "Esta pasta não está disponível agora. Nada foi removido: ela volta a ser lida quando estiver disponível.";
    internal const string PastaNaoEncontrada = "Esta pasta não foi encontrada. Ela pode ter sido apagada ou movida. Se ela voltar ao mesmo lugar, é lida de novo sozinha.";
    internal const string PastaVazia = "Pasta vazia.";
    internal const string EscolherDeNovo = "Escolher de novo";
    internal const string VerEmPastas = "Ver em Pastas";
    internal const string FecharFaixa = "Fechar";
    internal const string EstaEOutraPasta = "Esta é outra pasta. Ela será adicionada como uma pasta nova.";
    internal const string Adicionar = "Adicionar";
    internal const string Cancelar = "Cancelar";

    /// <summary>
    /// n of 1 takes the singular. Every other count, zero included, takes the plural.
    /// </summary>
    internal static string FaixaSemAutorizacao(int n)
    {
        return n == 1
            ? $"{n} pasta precisa de nova autorização."
            : $"{n} pastas precisam de nova autorização.";
    }

    internal static string FaixaNaoEncontrada(int n)
    {
        return n == 1
            ? $"{n} pasta não foi encontrada e não está sendo atualizada na busca."
            : $"{n} pastas não foram encontradas e não estão sendo atualizadas na busca.";
    }

    // Uma pasta perdida por enquanto: deixou de estar, mas pode estar de volta.
    internal static string FaixaIndisponivel(int n)
    {
        return n == 1
            ? $"{n} pasta não está disponível agora e não está sendo atualizada na busca."
            : $"{n} pastas não estão disponíveis agora e não estão sendo atualizadas na busca.";
    }

    // A frase única que o assistente usa para as pastas que não pôde criar.
    internal static string NaoFoiPossivelAbrir(IEnumerable<string> caminhos)
    {
        return "Não foi possível abrir: " + string.Join(", ", caminhos.Select(RegraDoAssistente.NomeDaPasta)) + ".";
    }

    // O nome de uma pasta conhecida, como a tela a mostra.
    internal static string Nome(PastaConhecida pasta) => pasta switch
    {
        PastaConhecida.Documentos => "Documentos",
        PastaConhecida.Downloads => "Downloads",
        PastaConhecida.Imagens => "Imagens",
        PastaConhecida.AreaDeTrabalho => "Área de Trabalho",
        // Nunca falta uma: o jeito de ver as opções devolve as quatro.
        _ => throw new ArgumentOutOfRangeException(nameof(pasta), pasta, null),
    };

    // O texto que diz que estar na lista não muda nada.
    internal static string Rotulo(OpcaoConhecida opcao) =>
        opcao.JaNaLista ? opcao.Nome + " · " + JaEstaNaLista : opcao.Nome;

    // Como o rascunho aparece na caixa: o nome da pasta e, ao lado, onde ela está no
    // computador. O nome sozinho não serve: pode haver mais de uma pasta com o mesmo nome.
    internal static string LinhaDoRascunho(string caminho) => RegraDoAssistente.NomeDaPasta(caminho) + " · " + caminho;
}

// Um lugar que pode ir para a lista de uma vez: vem de um jeito de achar pastas do
// computador.
internal readonly record struct LocalConhecido(
    PastaConhecida Qual,
    string Caminho,      // vem preenchido
    bool Existe,         // se o lugar mora mesmo no computador
    bool Protegida);     // se pertence ao Valvotra

// Uma opção como a tela a mostra. Por quê: o texto e se ela pode ser marcada são
// consequência dela, e devem andar juntos o tempo todo, inclusive depois de um teste.
internal readonly record struct OpcaoConhecida(
    PastaConhecida Qual,
    string Caminho,      // vem preenchido
    bool JaNaLista,
    bool Marcada)
{
    // O nome como a tela o mostra.
    internal string Nome => TextosDoAssistente.Nome(Qual);

    // Se o usuário pode marcá-la. Quem já está na lista não pode: não é erro, é que ela
    // já entra na busca.
    internal bool Habilitada => !JaNaLista;
}

// Quanto a opção pede de ajuda da tela, em um lugar só.
internal static class AparenciaDaLinha
{
    // Se a linha muda o mouse para a mãozinha que diz que dá para clicar.
    internal static bool MostraMao(bool habilitada) => habilitada;

    // O fundo da linha para o estado em que o mouse está.
    // Entre as duas, ele toma cuidado: se o mouse pressiona e depois solta fora da
    // linha, o clique não vale; se aparecesse como "pressionada", o lugar pareceria já
    // certo.
    internal static FundoDaLinha Fundo(bool habilitada, bool sobre, bool pressionada)
    {
        // A disabled row never gets a background, whatever the mouse does.
        if (!habilitada)
        {
            return FundoDaLinha.Nenhum;
        }
        // Pressed with the mouse outside the row falls through to Nenhum, not Realce.
        if (pressionada && sobre)
        {
            return FundoDaLinha.Pressionada;
        }
        return sobre ? FundoDaLinha.Realce : FundoDaLinha.Nenhum;
    }
}

// A marca do assistente. Separada da marca do tutorial para o assistente não ser
// apresentado de novo a quem já o viu nem barrar o tutorial seguinte.
internal static class MarcaDoAssistente
{
    internal const string NomeDoArquivo = "assistente-de-pastas.txt";

    internal static MarcaDoTutorialNoDisco
        NoDisco(string pastaDeDados) => new(pastaDeDados, NomeDoArquivo);
}

// As regras do assistente: como uma pasta aparece, como sai da caixa, o que pode ir para
// a lista, e como cada jeito de o assistente terminar mexe na marca.
internal static class RegraDoAssistente
{
    // Como uma pasta é guardada na caixa e comparada no resto das regras: separadores
    // como Windows, com espaços de sobra tirados e sem barra sobrando — em uma raiz de
    // disco fica uma barra ("C:" vira "C:\").
    internal static string Chave(string caminho)
    {
        // Slashes become backslashes before the trailing ones are cut, so "C:/Dados/" and
        // "C:\Dados" yield the same key, "C:\Dados".
        string aparada = caminho.Trim().Replace('/', '\\');
        // Uma raiz de disco guarda a barra: "R:" sem ela seria o caminho relativo de um
        // disco qualquer.
        string resultado = aparada.TrimEnd('\\');
        // A path made only of backslashes trims to nothing; the trimmed input is returned instead
        // of an empty key. An empty input stays empty.
        if (resultado.Length == 0)
        {
            return aparada;
        }
        // A bare drive gets its backslash back, so "C:", "C:\" and "C:\\" all become "C:\".
        return resultado.EndsWith(':') ? resultado + '\\' : resultado;
    }

    // Se dois caminhos são a mesma pasta (entende que algo em Windows não diferencia as
    // letras maiúsculas e minúsculas).
    internal static bool MesmaPasta(string a, string b) => string.Equals(Chave(a), Chave(b), StringComparison.OrdinalIgnoreCase);

    // Se a pasta já está acompanhada por outra da lista. "Dentro de" vem do
    // PathPolicy.Contains do walking, o mesmo critério da busca.
    internal static bool Coberta(string caminho, IEnumerable<string> lista) =>
        lista.Any(outra => PathPolicy.Contains(Chave(outra), Chave(caminho)));

    // O nome de uma pasta para a tela: o último pedaço do caminho.
    internal static string NomeDaPasta(string caminho)
    {
        string caminhoLimpo = Chave(caminho);
        // Example: "C:\Dados\Fotos" gives "Fotos". For "C:\" the root test returns the whole key.
        int separador = caminhoLimpo.TrimEnd('\\').LastIndexOf('\\');
        // Sem pasta inteira acima é, hoje, uma raiz: o nome é o caminho inteiro.
        return caminhoLimpo.EndsWith(":\\", StringComparison.Ordinal) || separador < 0 ? caminhoLimpo : caminhoLimpo.Substring(separador + 1);
    }

    // As opções da tela, a partir do que mora no computador de verdade: o que existe, não
    // é protegido nem aparece duas vezes. `existentes` é o que já está na lista;
    // `rascunho` vem só na segunda vez que a tela as monta, para lembrar o que o usuário
    // já tinha marcado.
    internal static IReadOnlyList<OpcaoConhecida> Opcoes(IEnumerable<LocalConhecido> locais, IReadOnlyCollection<string> existentes,
        IReadOnlyList<string>? rascunho)
    {
        List<OpcaoConhecida> opcoes = [];
        foreach (LocalConhecido local in locais)
        {
            string caminho = local.Caminho;
            // Empty paths, missing or protected places and repeats are dropped. For a repeat, the
            // first local in the sequence wins.
            if (caminho is null || caminho == "" || !local.Existe || local.Protegida || opcoes.Any(o => MesmaPasta(o.Caminho, caminho)))
            {
                continue;
            }
            bool ja = Coberta(caminho, existentes);
            // Quem já está na lista não vem marcada; sem rascunho, as outras vêm marcadas.
            bool marcada = !ja && (rascunho is null || rascunho.Any(r => MesmaPasta(r, caminho)));
            opcoes.Add(new OpcaoConhecida(local.Qual, caminho, ja, marcada));
        }
        return opcoes;
    }

    // O que sobra de um rascunho antigo quando a tela recomeça.
    internal static IReadOnlyList<string> Outras(IReadOnlyList<string> rascunho, IReadOnlyList<OpcaoConhecida> opcoes) =>
        [.. rascunho.Where(r => !opcoes.Any(o => MesmaPasta(o.Caminho, r)))];

    // O que "Continuar" faz com as opções marcadas: cada uma que ainda não está coberta
    // entra, e as que ficam dentro dela saem. Sem marcada, o rascunho fica como estava.
    internal static (IReadOnlyList<string> Rascunho, ResultadoDaEscolha Resultado) AoContinuar(
        IReadOnlyList<string> rascunhoAtual, IEnumerable<string> marcadas)
    {
        // The result starts empty, so unmarked entries of the current draft are dropped whenever
        // anything is kept.
        List<string> rascunho = [];
        foreach (string caminho in marcadas)
        {
            // Order matters. Marked ["C:\A\B", "C:\A"] first keeps "C:\A\B", then "C:\A" removes
            // it, giving ["C:\A"]. In the reverse order "C:\A\B" is skipped as already inside.
            if (Coberta(caminho, rascunho))
            {
                continue;
            }
            string chave = Chave(caminho);
            rascunho.RemoveAll(n => PathPolicy.Contains(chave, Chave(n)));
            rascunho.Add(caminho);
        }
        // When nothing was kept, the old draft comes back unchanged and the result is Cancelada,
        // not an empty draft.
        return rascunho.Count > 0
            ? (rascunho, ResultadoDaEscolha.Adicionada)
            : (rascunhoAtual, ResultadoDaEscolha.Cancelada);
    }

    // Junta uma pasta escolhida ao rascunho: sem repetir nem misturar uma pasta e as que
    // estão dentro dela, e sem entrar o que cobriria o que o Valvotra guarda para si.
    // `rascunho` não muda; `existentes` é o que já está na lista.
    internal static (IReadOnlyList<string> Rascunho, ResultadoDaEscolha Resultado) Adicionar(
        IReadOnlyList<string> rascunho, string ? escolhida, IReadOnlyCollection<string> existentes, Func<string, bool> podeSerPasta)
    {
        // A blank choice returns before the predicate runs, so podeSerPasta never sees null or
        // whitespace.
        if (string.IsNullOrWhiteSpace(escolhida))
        {
            return (rascunho, ResultadoDaEscolha.Cancelada);
        }
        // The protection check comes before the repeat check. A protected folder already in the
        // list reports Protegida, not Repetida.
        if (!podeSerPasta(escolhida))
        {
            return (rascunho, ResultadoDaEscolha.Protegida);
        }
        if (Coberta(escolhida, rascunho) || Coberta(escolhida, existentes))
        {
            return (rascunho, ResultadoDaEscolha.Repetida);
        }
        string chave = Chave(escolhida);
        // Folders inside the new one leave the draft, so a parent and its children never sit
        // together. The new one goes last.
        List<string> novo = [.. rascunho.Where(r => !PathPolicy.Contains(chave, Chave(r)))];
        novo.Add(escolhida);
        return (novo, ResultadoDaEscolha.Adicionada);
    }

    // A frase que cada resultado muda na tela ("Adicionada" não muda nada).
    internal static string? Mensagem(ResultadoDaEscolha resultado) => resultado switch
    {
        ResultadoDaEscolha.Cancelada => TextosDoAssistente.NenhumaPastaEscolhida,
        ResultadoDaEscolha.Repetida => TextosDoAssistente.PastaJaEstavaNaLista,
        ResultadoDaEscolha.Protegida => TextosDoAssistente.PastaProtegida,
        _ => null,
    };

    // O rascunho deixado para trás pode ter ficado velho (a pasta sumiu) ou ter virado
    // redundante (uma pasta que já está na lista). Nos dois casos, só volta o que ainda
    // faz sentido, uma vez e o que for válido — pelo critério único da escolha.
    internal static IReadOnlyList<string> Retomar(IReadOnlyList<string> rascunho, IReadOnlyCollection<string> existentes, Func<string, bool> existe)
    {
        List<string> novo = [];
        foreach (string caminho in rascunho)
        {
            // The existence check is skipped for entries already covered by the list. Among
            // repeats the first one is kept.
            if (Coberta(caminho, existentes) || !existe(caminho) || novo.Any(n => MesmaPasta(n, caminho)))
            {
                continue;
            }
            novo.Add(caminho);
        }
        return novo;
    }

    // A primeira tela: apresentado sozinho e já com pastas no rascunho, o assistente
    // abre na confirmação; de outro jeito, na escolha.
    internal static TelaDoAssistente TelaInicial(bool automatico, IReadOnlyList<string> rascunho) =>
        !automatico || rascunho.Count == 0 ? TelaDoAssistente.Escolha : TelaDoAssistente.Confirmacao;

    // Se a tela do assistente se apresenta sozinha agora (RegraDoTutorial.ApresentaSozinho).
    internal static bool ApresentaSozinho(EstadoDaMarca estado, bool telaPrincipalPronta) =>
        estado == EstadoDaMarca.Pendente && telaPrincipalPronta;

    // A marca que encerrar a tela deixa: só pro assistente apresentado sozinho e ainda
    // pendente. Concluir ou pular marca como visto; qualquer outro fim não muda a marca.
    internal static EstadoDaMarca? AoEncerrar(EstadoDaMarca atual, bool automatico, FimDoAssistente fim) =>
        automatico && atual == EstadoDaMarca.Pendente && fim is FimDoAssistente.Concluido or FimDoAssistente.Pulado ? EstadoDaMarca.Visto : null;

    // Se o assistente está fora da frente: já visto, pulado ou recusado.
    internal static bool ForaDaFrente(EstadoDaMarca assistente) => assistente != EstadoDaMarca.Pendente;
}

// A ordem das telas dele na primeira utilização, em um lugar só.
internal static class OrdemDaPrimeiraUtilizacao
{
    // O que aparece sozinho agora na primeira utilização — o convite adiado primeiro,
    // depois o assistente e, por último, o tutorial.
    internal static ProximoNaFrente Proximo(SituacaoDaPrimeiraUtilizacao s)
    {
        // Nothing is offered while the window or account isn't ready or while something else is
        // already in front.
        if (!s.JanelaPronta || !s.ContaAberta || s.AlgoNaFrente)
        {
            return ProximoNaFrente.Nada;
        }
        // The postponed invite isn't held back by the invite wait below. Only the helper and the
        // tutorial are.
        if (s.ConviteAdiado)
        {
            return ProximoNaFrente.Convite;
        }
        // The helper needs a pending mark, but the tutorial needs the helper's mark not to be
        // pending, so the two are never ready at once.
        bool assistentePronto = RegraDoAssistente.ApresentaSozinho(s.Assistente, true) && !s.AssistenteJaTentado;
        // If the helper is pending but was already tried, the tutorial stays blocked too, and the
        // result is Nada.
        bool tutorialPronto = Valvotra.Core.Tutorial.RegraDoTutorial.ApresentaSozinho(s.Tutorial, true)
            && !s.TutorialJaTentado && RegraDoAssistente.ForaDaFrente(s.Assistente);
        if (!assistentePronto && !tutorialPronto)
        {
            return ProximoNaFrente.Nada;
        }
        // Antes da hora, nem o convite nem a espera dele abrem a porta da aula.
        if (!s.ConviteResolvido && !s.EsperaDoConviteEsgotada)
        {
            return ProximoNaFrente.Nada;
        }
        return assistentePronto ? ProximoNaFrente.Assistente : ProximoNaFrente.Tutorial;
    }

    // A espera pelo convite, antes da aula quando ele não estiver na frente.
    internal static readonly TimeSpan EsperaDoConvite = TimeSpan.FromSeconds(20);
}
