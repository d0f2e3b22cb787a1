namespace Valvotra.Core.Apresentacao;

/// <summary>
/// Por que uma consulta do plano não trouxe resposta. "Não assinou"
/// nunca aparece aqui — não ter assinatura é uma RESPOSTA, com
/// <see cref="TipoDaConta.SemAssinatura"/> ou <see cref="TipoDaConta.TesteGratuito"/>.
/// </summary>
public enum FalhaDaConsultaDoPlano
{
    SemConexao,
    SessaoRecusada,
    AindaNaoDisponivel,
    Recusado,
    SemSessao,
    Rede,
    NaoSeiDistribuidora,
}
