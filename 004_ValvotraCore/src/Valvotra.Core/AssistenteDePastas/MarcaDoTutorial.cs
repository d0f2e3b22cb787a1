/*
 * Groups a MarcaDoTutorialNoDisco with its EstadoDaMarca and the data folder path.
 */
using Valvotra.Core.Tutorial;

namespace Valvotra.Core.AssistenteDePastas;

internal sealed record MarcaNaPartida(
    MarcaDoTutorialNoDisco Disco,
    EstadoDaMarca Estado,
    string PastaDeDados);
