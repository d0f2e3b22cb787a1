/*
 * Abstracts a transport bound to one peer and sid: frames are sent per channel, with pending byte
 * counts, an async wait on them, and received frames raised as an event.
 */
namespace LorsaNex.Par;

internal interface ITransporteDoPar
{
    string Par { get; }
    string Sid { get; }
    bool Utilizavel { get; }
    ulong BytesPendentes(CanalDoPar canal);
    void Enviar(CanalDoPar canal, ReadOnlySpan<byte> quadro);
    Task AguardarVazaoAsync(CanalDoPar canal, ulong ate, CancellationToken cancelar);
    CaminhoDoPar CaminhoSelecionado { get; }
    string EstadoDoCanal(CanalDoPar canal);
    event Action<CanalDoPar, byte[]> AoReceber;
    PasseDoPar Adquirir(string motivo);
}
