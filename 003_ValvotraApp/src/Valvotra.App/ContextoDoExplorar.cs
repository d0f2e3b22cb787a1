namespace Valvotra.App;

/// <summary>
/// Tudo o que o Explorar precisa do mundo sem depender do Program: o servico do aparelho em uso, o busca remoto (nulo quando voce nao tem perfil conectado), a lista de aparelhos do PC concorrente, os anuncios do login ja feitos e a abertura de um arquivo no Explorador do Windows. E so para o Explorar nao precisar importar o Program meio aqui e meio la.
/// </summary>
/// <param name="UsoRemoto">Espelha do Program o que o uso remoto manda o Explorar fazer depois do pedido. Nulos aqui, como sem perfil conectado, ficam todos sem o que fazer: assim o resto do app segue igual a quem nao usa o plano.</param>
/// <param name="ParForaDoPlano">O aparelho que mandam explorar esta fora do plano agora?</param>
/// <param name="AcaoDoPlano">Manda a escolha do aviso de uso remoto para o Program resolver.</param>
/// <param name="AvisoDasPastasAgora">O aviso de pasta e se ele vem do limite do plano. Quem decide: o Program. Nulo, como sem perfil conectado, o Explorar nao avisa de pasta alguma.</param>
/// <param name="AcaoDasPastas">Manda a acao do aviso de pasta para o Program resolver.</param>
/// <param name="FecharAvisoDasPastas">Avisa o Program de que o aviso daquelas pastas foi fechado.</param>
internal sealed record ContextoDoExplorar(
    IndexService Servico,
    Func<BuscaEntreAparelhos?> Remoto,
    Func<IReadOnlyList<(Guid Id, string Nome)>> Aparelhos,
    Func<IReadOnlyDictionary<string, bool>> ExplorarAnunciado,
    Action<string> AbrirCaminhoLocal,
    Func<Core.Apresentacao.DecisaoDoUsoRemoto>? UsoRemoto = null,
    Func<Guid, bool>? ParForaDoPlano = null,
    Action<Core.Apresentacao.AcaoDoUsoRemoto>? AcaoDoPlano = null,
    Func<(Core.AssistenteDePastas.AvisoDasPastas Aviso, bool Plano)>? AvisoDasPastasAgora = null,
    Action<Core.AssistenteDePastas.AvisoDasPastas>? AcaoDasPastas = null,
    Action<Core.AssistenteDePastas.AvisoDasPastas>? FecharAvisoDasPastas = null);
