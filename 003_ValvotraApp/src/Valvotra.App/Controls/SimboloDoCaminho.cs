using LorsaNex.Par;

namespace Valvotra.App.Controls;

/// <summary>A forma que o <see cref="GlifoDoCaminho"/> desenha para o caminho até o outro aparelho.</summary>
internal enum FormaDoCaminho
{
    /// <summary>Ainda negociando: três pontos.</summary>
    Pontos,
    /// <summary>Direto entre os dois aparelhos: seta de duas pontas.</summary>
    Seta,
    /// <summary>Passando por um servidor no meio: o V com o losango no vértice.</summary>
    Angulo,
}

internal static class SimboloDoCaminho
{
    internal static FormaDoCaminho Forma(CaminhoDoPar caminho) => caminho switch
    {
        CaminhoDoPar.Direto => FormaDoCaminho.Seta,
        CaminhoDoPar.Relay or CaminhoDoPar.Relayed or CaminhoDoPar.UseRelayedAddress => FormaDoCaminho.Angulo,
        _ => FormaDoCaminho.Pontos,
    };
}
