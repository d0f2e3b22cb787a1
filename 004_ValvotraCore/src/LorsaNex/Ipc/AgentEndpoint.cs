namespace LorsaNex.Ipc;

/// <summary>
/// Endereço do agente do usuário: o canal de conversa e o mutex de instância única. Os dois acompanham
/// o login do Windows — o nome não carrega servidor nem token, nem depende de configuração, e dá à
/// interface o mesmo cálculo ao procurar o agente desse usuário.
/// </summary>
/// <remarks>
/// O nome carrega o login, não a sessão. O endereço é montado por <c>Named</c> para que o teste lance
/// um agente a sério num canal só dele.
/// </remarks>
internal sealed record AgentEndpoint(string PipeName, string MutexName)
{
    /// <summary>Endereço do agente que tem o login deste utilizador.</summary>
    internal static AgentEndpoint ForCurrentUser() => Named(Sanitize(Environment.UserName));

    /// <summary>
    /// Endereço a partir de um identificador já conhecido. Separado de <c>ForCurrentUser</c> para que o
    /// teste lance um agente no seu próprio canal, sem apanhar uma instalação viva.
    /// </summary>
    internal static AgentEndpoint Named(string id)
    {
        // Sanitizing again changes nothing for ForCurrentUser, whose output already passes through
        // unchanged. It also holds an arbitrary test id to the same character set. Named("Ana")
        // gives "valvotra-agente-ana".
        var nome = $"valvotra-agente-{Sanitize(id)}";
        // Because the mutex name is built from the pipe name, both always follow the same id. For
        // "ana" the mutex is "valvotra-agente-ana-instancia".
        return new AgentEndpoint(nome, nome + "-instancia");
    }

    /// <summary>
    /// Deixa só letras e dígitos ASCII em minúsculas, trocando o resto por hífen; um nome que fica sem
    /// nada além de hífens vira <c>usuario</c>.
    /// </summary>
    private static string Sanitize(string raw)
    {
        // Lowercasing happens first, so capital letters survive as letters. Anything outside ASCII
        // letters and digits becomes a hyphen, accents included, so "João Silva" gives
        // "jo-o-silva".
        var limpo = string.Concat(raw.ToLowerInvariant().Select(caractere => char.IsAsciiLetterOrDigit(caractere) ? caractere : '-'));
        // The trim only decides whether to use the fallback. A name that is kept still has its
        // edge hyphens, so "-ana-" stays "-ana-". Empty input and names like "ç.ç" (which become
        // "---") both turn into "usuario".
        return limpo.Trim('-').Length != 0 ? limpo : "usuario";
    }
}

/// <summary>Os nomes dos comandos que a interface manda ao agente.</summary>
internal static class AgentCommands
{
    /// <summary>
    /// These strings are what the interface sends to the agent, so changing a value changes the
    /// command the agent receives.
    /// </summary>
    internal const string State = "estado";

    internal const string AddFolder = "pastas-adicionar";
    internal const string RemoveFolder = "pastas-remover";
    internal const string Index = "indexar";
    // Baixar um documento de um par da mesma conta.
    internal const string Download = "baixar";
    internal const string CancelDownload = "baixar-cancelar";
    /// <summary>
    /// Pede os ficheiros deixados na inbox deste utilizador. Só a interface do dono da inbox
    /// os pede; o agente devolve cada ficheiro já com a hora e tamanho em que foi entregue, para a tela
    /// listar.
    /// </summary>
    internal const string Recebidos = "recebidos";

    /// <summary>
    /// Uma miniatura de um trecho do ficheiro do par, pedida ao agente do <b>par</b> — ele é
    /// quem tem o ficheiro, e é ele que gera. A interface passa pelo agente, que responde com a imagem
    /// (ou com a recusa).
    /// </summary>
    internal const string MiniaturaRemota = "par-miniatura";

    /// <summary>Faz o par parar a geração de uma miniatura que já não interessa, para o
    /// disco e o processador dele não seguirem de graça.</summary>
    internal const string CancelarMiniaturaRemota = "par-miniatura-cancelar";

    /// <summary>
    /// A busca no par da mesma conta: o agente daqui pede ao agente de lá as
    /// passagens parecidas, e recebe de volta os ficheiros que <b>aquele</b> par indexou —
    /// a interface nunca fala com a rede.
    /// </summary>
    internal const string BuscaPeloPar = "par-busca";

    /// <summary>
    /// Reconcilia os trechos já indexados de um livro com a tabela do livro. Dispara o trabalho e volta;
    /// a tela acompanha o andamento por <c>estado</c>.
    /// </summary>
    internal const string ReconciliarLivro = "livro-reconciliar";

    // Preparar a busca visual: baixar o modelo, embutir o que falta, ligar ao indexar, e as leituras de
    // estado e aviso.
    internal const string VisualEstado = "visual-estado";
    internal const string VisualAtivar = "visual-ativar";
    /// <summary>Para o download do modelo visual em curso.</summary>
    internal const string VisualCancelarDownload = "visual-ativar-cancelar";
    internal const string VisualIndexar = "visual-indexar";

    /// <summary>Para a indexação visual.</summary>
    internal const string VisualPararIndexacao = "visual-indexar-parar";
    internal const string VisualBuscar = "visual-buscar";
    internal const string VisualCancelarBusca = "visual-buscar-cancelar";
    /// <summary>O interruptor da configuração: desliga a busca visual.</summary>
    internal const string VisualDesativar = "visual-desativar";

    /// <summary>Apaga os modelos da busca visual, deixando o texto intacto; está separado do
    /// desativar.</summary>
    internal const string VisualRemoverModelos = "visual-remover-modelos";

    /// <summary>Apaga o índice visual.</summary>
    internal const string VisualApagarIndice = "visual-apagar-indice";

    /// <summary>Uma miniatura de um ponto do ficheiro.</summary>
    internal const string VisualMiniatura = "visual-miniatura";

    /// <summary>
    /// Apresenta a passagem de um ficheiro já conhecido pelo agente.
    /// </summary>
    internal const string VisualApresentacao = "visual-apresentacao";

    /// <summary>Uma miniatura do trecho de um resultado de outro computador da mesma conta.</summary>
    internal const string VisualMiniaturasRemotas = "visual-miniaturas-remotas";
    /// <summary>
    /// EhDoEnvio matches this value as a prefix, so every "arquivos-recebidos-..." command counts
    /// as delivery. "recebidos" does not start with it and is not included.
    /// </summary>
    internal const string ArquivosRecebidos = "arquivos-recebidos";
    /// <summary>
    /// Põe na lixeira os ficheiros entregues pedidos; quem apaga daqui é o dono, e ele pode voltar atrás
    /// enquanto não esvaziar a lixeira.
    /// </summary>
    internal const string ArquivosRecebidosMarcar = "arquivos-recebidos-marcar";

    /// <summary>Põe na lixeira todos os ficheiros de uma vez.</summary>
    internal const string ArquivosRecebidosMarcarTodos = "arquivos-recebidos-marcar-todos";

    /// <summary>Apaga por completo os nomes pedidos, sem a lixeira; quem autoriza é a
    /// interface do dono naquele instante — é ela que pede a confirmação.</summary>
    internal const string ArquivosRecebidosExcluir = "arquivos-recebidos-excluir";

    /// <summary>Abre uma sessão dos ficheiros recebidos.</summary>
    internal const string ArquivosRecebidosSessaoAbrir = "arquivos-recebidos-sessao-abrir";

    /// <summary>Fecha a sessão dos ficheiros recebidos.</summary>
    internal const string ArquivosRecebidosSessaoFechar = "arquivos-recebidos-sessao-fechar";

    /// <summary>Fecha a sessão dos ficheiros recebidos ao sair da conta.</summary>
    internal const string ArquivosRecebidosSessaoSairDaConta = "arquivos-recebidos-sessao-sair-da-conta";

    /// <summary>
    /// Abre uma janela de recebimento para quem ainda não é da conta; a interface do dono pede.
    /// </summary>
    internal const string RecebimentoPermitir = "recebimento-permitir";

    /// <summary>
    /// EhDoEnvio counts this as delivery through the "envio-" prefix, like the other envio
    /// commands.
    /// </summary>
    internal const string EnvioCandidatos = "envio-candidatos";

    /// <summary>Um pedido de envio: os destinos e a partição de origem vêm na primeira mensagem, e os
    /// ficheiros chegam em lotes depois de o agente responder que está à escuta.</summary>
    internal const string EnvioIniciar = "envio-iniciar";

    /// <summary>
    /// O estado do que está sendo enviado: os destinos em andamento, os já confirmados e os que falharam.
    /// </summary>
    internal const string EnvioEstado = "envio-estado";

    /// <summary>Pede cancelamento do envio inteiro.</summary>
    internal const string EnvioCancelar = "envio-cancelar";

    /// <summary>Pede recuperação de envio, se um destino simplesmente não responde.</summary>
    internal const string EnvioTentarDeNovo = "envio-tentar-de-novo";

    /// <summary>Comandos da impressão remota.</summary>
    internal const string ImpressaoConfiguracao = "impressao-configuracao";
    /// <summary>
    /// EhDaImpressao recognises these, and ImpressaoConfiguracao too, only while they keep the
    /// "impressao-" prefix. The comparison is ordinal and case-sensitive.
    /// </summary>
    internal const string ImpressaoDefinir = "impressao-definir";
    internal const string ImpressaoDestinos = "impressao-destinos";
    internal const string ImpressaoImpressoras = "impressao-impressoras";
    internal const string ImpressaoImprimir = "impressao-imprimir";
    internal const string ImpressaoTrabalho = "impressao-trabalho";

    internal const string ExplorarFavorito = "explorar-favorito";

    /// <summary>
    /// EhDaAtualizacao recognises these only by the "atualizacao-" prefix. Renaming one outside it
    /// drops that command from the check.
    /// </summary>
    internal const string AtualizacaoEstado = "atualizacao-estado";
    internal const string AtualizacaoAoAbrir = "atualizacao-ao-abrir";
    internal const string AtualizacaoVerificar = "atualizacao-verificar";
    internal const string AtualizacaoAdiar = "atualizacao-adiar";
    internal const string AtualizacaoPreparar = "atualizacao-preparar";

    /// <summary>
    /// This value matches none of the prefix checks below.
    /// </summary>
    internal const string UsoRemoto = "uso-remoto";

    /// <summary>Comandos da impressão remota.</summary>
    internal static bool EhDaImpressao(string comando) =>
        comando.StartsWith("impressao-", StringComparison.Ordinal);

    /// <summary>Comandos da atualização automatizada do agente.</summary>
    internal static bool EhDaAtualizacao(string comando) =>
        comando.StartsWith("atualizacao-", StringComparison.Ordinal);

    /// <summary>Comandos de entrega: os recebidos, o envio de arquivos e a janela de entrega entre
    /// contas.</summary>
    internal static bool EhDoEnvio(string comando) =>
        comando.StartsWith(ArquivosRecebidos, StringComparison.Ordinal)
        || comando.StartsWith("envio-", StringComparison.Ordinal)
        || comando == RecebimentoPermitir;
}
