namespace Valvotra.Autorizacao;

/// <summary>
/// A prova de que o servidor aceitou a publicação de UMA âncora: amarrada ao
/// id do evento, não serve para outra.
/// </summary>
public sealed class AncoraAceitaPeloServidor
{
    private readonly string _idDaAncora;

    private AncoraAceitaPeloServidor(string idDaAncora) { _idDaAncora = idDaAncora; }

    /// <summary>A âncora que o servidor respondeu como aceita.</summary>
    public static AncoraAceitaPeloServidor DoServidor<TAncora>(TAncora ancora) =>
        ancora is EventoP3 e
            ? new AncoraAceitaPeloServidor(EventoP3Canonico.Id(e))
            : throw new ArgumentException("a ancora aceita e' um evento P3", nameof(ancora));

    public bool De(EventoP3 ancora) => ancora is not null && EventoP3Canonico.Id(ancora) == _idDaAncora;
}
