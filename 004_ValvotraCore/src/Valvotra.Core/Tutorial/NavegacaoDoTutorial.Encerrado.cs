namespace Valvotra.Core.Tutorial;

internal sealed partial class NavegacaoDoTutorial
{
    /// <summary>O tutorial já terminou — por qualquer <see cref="FimDoTutorial"/>; daí em diante nada muda.</summary>
    internal bool Encerrado => Fim is not null;
}
