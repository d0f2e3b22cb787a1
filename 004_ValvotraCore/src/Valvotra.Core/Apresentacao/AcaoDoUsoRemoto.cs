namespace Valvotra.Core.Apresentacao;

public enum AcaoDoUsoRemoto
{
    Nenhuma,
    VerPlanos,
    EscolherAparelhos,
    Contratar,
}
