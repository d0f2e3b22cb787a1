/*
 * Names the kinds of trial block a screen can show; PodeAtivar is zero, so it is the default
 * value.
 */
namespace Valvotra.Core.Apresentacao;

public enum TipoDoBlocoDoTeste
{
    PodeAtivar,
    EmAndamento,
    Indisponivel,
    Ativo,
    Ativar,
    TestePersonal,
    Contando,
    ResumoEleRaciocinio,
    Expirou,
    AssinouCancelado,
    Cancelado,
    Inadimplente,
    VoltaParaPlanoEscolhido,
    Encerrado,
}
