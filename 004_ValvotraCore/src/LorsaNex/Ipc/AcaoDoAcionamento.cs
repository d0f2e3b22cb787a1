namespace LorsaNex.Ipc;

/// <summary>O que um toque num resultado remoto fez: decidido por <see cref="AcionamentoDoResultadoRemoto"/>.</summary>
internal enum AcaoDoAcionamento
{
    Baixar,
    Abrir,
    JaEmAndamento,
    GestoRepetido,
}
