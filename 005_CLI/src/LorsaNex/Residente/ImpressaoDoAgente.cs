using LorsaNex.Ipc;
using LorsaNex.Par;

namespace LorsaNex.Residente;

/// <summary>
/// O destino da impressão remota neste computador: o serviço que recebe os trabalhos dos
/// outros aparelhos e a escolha do usuário — se a impressão fica ligada e que impressoras
/// ficam disponíveis —, que mora em <c>permitir-impressao-remota.json</c> e é relida a cada uso.
/// </summary>
internal sealed class ImpressaoDoAgente : IAtendenteDeImpressao
{
    private readonly IExecutorDeImpressao _executor;
    private readonly RegistroDeImpressoes _registro;
    private readonly string? _caminhoDaPreferencia;

    // Até o relay ligar a autorização do Livro, nenhum aparelho está autorizado; até ligar
    // a resolução de chaves, nenhuma chave vira arquivo.
    private Func<string, bool> _autorizadoAgora = _ => false;
    private ServicoDeImpressao.ResolverChave _resolverChave = _ => null;
    private Func<string, ReceptorDeArquivo?> _receptorDe = _ => null;

    internal ImpressaoDoAgente(
        RegistroDeImpressoes registro,
        IExecutorDeImpressao executor,
        string raizTemporaria,
        Action<string>? registrar = null,
        string? caminhoDaPreferencia = null)
    {
        _executor = executor;
        _registro = registro;
        _caminhoDaPreferencia = caminhoDaPreferencia;
        Servico = new ServicoDeImpressao(
            registro,
            executor,
            Escolha,
            par => _autorizadoAgora(par),
            chave => _resolverChave(chave),
            raizTemporaria,
            registrar: registrar);
    }

    /// <summary>A escolha gravada mudou: o anúncio da presença pode ter mudado junto.</summary>
    internal Action? AoMudarEscolha { get; set; }

    /// <summary>O serviço que atende os pedidos que chegam pelo par.</summary>
    internal ServicoDeImpressao Servico { get; }

    /// <summary>
    /// Liga o que só o relay sabe: se um aparelho está autorizado no Livro agora, onde fica
    /// o arquivo de uma chave e o receptor da ligação direta com cada aparelho.
    /// </summary>
    internal void Ligar(Func<string, bool> autorizadoAgora, ServicoDeImpressao.ResolverChave resolverChave,
        Func<string, ReceptorDeArquivo?> receptorDe)
    {
        _autorizadoAgora = autorizadoAgora;
        _resolverChave = resolverChave;
        _receptorDe = receptorDe;
    }

    /// <summary>
    /// O que chega pelo par de quem manda imprimir aqui: a consulta das impressoras e o pedido de
    /// imprimir, respondidos pelo serviço na mesma sessão (fora da leitura dos quadros).
    /// </summary>
    public void AoChegarControle(ImpressaoNoPar sessao, Guid transferId, ControleDeImpressao controle) =>
        _ = Task.Run(() =>
        {
            if (controle.Acao == ImpressaoRemota.Acao.Consultar)
            {
                sessao.ResponderImpressoras(transferId, Servico.Consultar(sessao.Par, transferId.ToString()[..8]));
                return;
            }

            var resposta = Servico.Imprimir(sessao.Par, controle);
            sessao.ResponderEstado(controle.PrintId, resposta.Estado, resposta.Erro, resposta.JobId, resposta.Motivo);
        });

    /// <summary>
    /// O arquivo oferecido para imprimir: o serviço prepara o lugar dele na reserva, o arquivo vem da
    /// origem pela ligação direta como os recebidos, e ao terminar o serviço confere o SHA-256 e
    /// submete. Cada passo responde o estado no print_id (fora da leitura dos quadros).
    /// </summary>
    public void AoChegarOferta(ImpressaoNoPar sessao, OfertaDeImpressaoLida oferta) =>
        _ = Task.Run(async () =>
        {
            var destino = Servico.AoChegarOfertaDeImpressao(sessao.Par, oferta);
            var resposta = destino.Resposta!;
            sessao.ResponderEstado(oferta.PrintId, resposta.Estado, resposta.Erro, resposta.JobId, resposta.Motivo);
            if (!destino.Aceita)
                return;
            // A reserva guarda "oferta:<id>|sha:…": a primeira parte é a chave com que a origem serve a oferta.
            var chave = _registro.Por(oferta.PrintId)!.Conteudo.Split('|')[0];
            if (_receptorDe(sessao.Par) is { } receptor
                && await receptor.PedirAsync(chave, promover: false, pastaDeDestino: Path.GetDirectoryName(destino.Caminho))
                    is DesfechoDaTransferencia.Recebido recebido)
                File.Move(recebido.Caminho, destino.Caminho, overwrite: true);
            resposta = Servico.AoTerminarTransferencia(oferta.PrintId, oferta.Sha256);
            sessao.ResponderEstado(oferta.PrintId, resposta.Estado, resposta.Erro, resposta.JobId, resposta.Motivo);
        });

    /// <summary>A escolha que vale agora, com as impressoras que o computador tem agora.</summary>
    internal EscolhaDeImpressao Escolha() =>
        PreferenciaDeImpressao.Efetiva(_executor.ElegiveisParaPadrao, _caminhoDaPreferencia);

    /// <summary>O que a janela mostra: a escolha e todas as impressoras, cada uma com o seu motivo.</summary>
    internal AgentImpressaoConfiguracaoPayload Configuracao() => Montar(Escolha(), Todas());

    /// <summary>
    /// Grava a escolha do usuário. As impressoras que ele viu agora passam a ser conhecidas:
    /// uma desmarcada não volta marcada. Devolve <c>null</c> quando não deu para gravar.
    /// </summary>
    internal AgentImpressaoConfiguracaoPayload? Definir(bool ligada, IReadOnlyList<string> impressoras)
    {
        var todas = Todas();
        var conhecidas = new HashSet<string>(
            PreferenciaDeImpressao.Ler(_caminhoDaPreferencia).Conhecidas ?? [],
            StringComparer.OrdinalIgnoreCase);
        conhecidas.UnionWith(todas.Where(p => p.PorQueNaoServe is null).Select(p => p.Nome));

        var escolha = new EscolhaDeImpressao(ligada, impressoras, ProcedenciaDaEscolha.Salva, [.. conhecidas]);
        if (!PreferenciaDeImpressao.Definir(escolha, _caminhoDaPreferencia))
        {
            return null;
        }

        AoMudarEscolha?.Invoke();
        return Montar(Escolha(), todas);
    }

    private IReadOnlyList<ImpressoraDoComputador> Todas()
    {
        try
        {
            return _executor.TodasComMotivo();
        }
        catch (Exception e) when (e is IOException or InvalidOperationException)
        {
            return [];
        }
    }

    private static AgentImpressaoConfiguracaoPayload Montar(EscolhaDeImpressao escolha, IReadOnlyList<ImpressoraDoComputador> todas) =>
        new(
            escolha.Ligada,
            escolha.Impressoras,
            todas.Select(p => new AgentImpressoraDoDestino(
                p.Nome, p.EhPadrao, p.EstadoDuvidoso, p.PorQueNaoServe is null, p.PorQueNaoServe ?? "")).ToList(),
            escolha.Procedencia.ToString());
}
