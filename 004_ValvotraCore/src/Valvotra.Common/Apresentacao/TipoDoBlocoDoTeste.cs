namespace Valvotra.Core.Apresentacao;

public enum TipoDoBlocoDoTeste
{
    PodeAtivar,
    EmAndamento,
    Indisponivel,
}
