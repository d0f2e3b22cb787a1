/*
 * Four known folders the folder assistant can name; Documentos is the zero default.
 */
namespace Valvotra.Core.AssistenteDePastas;

internal enum PastaConhecida
{
    Documentos,
    Downloads,
    Imagens,
    AreaDeTrabalho,
}
