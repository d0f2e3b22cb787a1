namespace Valvotra.Core.Visual;

/// <summary>
/// Numera as consultas visuais. Aceita só a resposta da geração corrente, e uma vez só.
/// </summary>
public sealed class OrdemDasRespostasVisuais
{
    private long _emitida;
    private long _aceita;

    /// <summary>Abre uma nova geração e devolve o número dela.</summary>
    public long Abrir() => ++_emitida;

    public long Atual => _emitida;

    /// <summary>Aceita a resposta se ela é da geração corrente e ainda não foi aceita.</summary>
    public bool Aceitar(long geracaoDaResposta)
    {
        if (geracaoDaResposta != _emitida) return false;
        if (geracaoDaResposta <= _aceita) return false;
        _aceita = geracaoDaResposta;
        return true;
    }

    public void Invalidar() => _emitida++;
}
