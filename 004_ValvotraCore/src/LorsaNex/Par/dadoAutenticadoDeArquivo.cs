using System.Text;

namespace LorsaNex.Par;

/// <summary>
/// O dado autenticado do quadro de arquivo — o selo cobre quem fala com quem e
/// de que transferência o quadro é: impede uma cifra válida de um par servir de
/// outro, e a de um chunk de uma transferência de outra. Monta a partir dos campos
/// já validados no cabeçalho — cifrar e decifrar usam os mesmos bytes por construção.
/// </summary>
internal static class DadoAutenticadoDeArquivo
{
    /// <summary>
    /// Both ids pass through IdDoFio.Canonico and the offset is in the string, so a valid chunk
    /// resent at another offset fails the seal.
    /// </summary>
    internal static byte[] De(string de, string para, Guid sid, Guid transferId, TipoDeQuadroDeArquivo tipo, ulong offset) =>
        Encoding.UTF8.GetBytes($"valvotra:arquivo:v1|{IdDoFio.Canonico(de)}|{IdDoFio.Canonico(para)}|{sid}|{transferId}|{(byte)tipo}|{offset}");
}
