namespace Valvotra.App;

/// <summary>
/// Como <c>AtualizacaoDialog</c> encerrou — distinto de DialogResult para o chamador
/// saber qual de Fechou / Adiou / Instalando / Sair foi pressionado sem ler o botão.
/// </summary>
internal enum DesfechoDaAtualizacao
{
    Fechou,
    Adiou,
    Instalando,
    Sair,
}
