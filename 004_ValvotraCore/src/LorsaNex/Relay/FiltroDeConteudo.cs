namespace LorsaNex.Relay;

internal enum FiltroDeConteudo
{
    Todos,
    Documentos,
    Imagens,
    Videos,
    Audio,
}
