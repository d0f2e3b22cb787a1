namespace LorsaNex.Ipc;

/// <summary>O alcance de uma <see cref="DecisaoDeRepintura"/>: nada, só o cartão aberto, ou a tela remontada.</summary>
internal enum TipoDeRepintura
{
    Nada,
    Parcial,
    Estrutural,
}
