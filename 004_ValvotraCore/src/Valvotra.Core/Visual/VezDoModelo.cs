using System;
using System.Threading;

namespace Valvotra.Core.Visual;

/// <summary>
/// Os avisos de que uma chamada está pedindo a vez do modelo e de que a obteve, guardados por
/// <see cref="AsyncLocal{T}"/> para valerem ao longo dos awaits da requisição corrente.
/// </summary>
public sealed class VezDoModelo
{
    private readonly Action _pedindo;
    private readonly Action _obtida;

    /// <summary>
    /// Atual is per async flow: a value set inside an awaited method does not reach its caller.
    /// </summary>
    public static VezDoModelo Atual { get => Corrente.Value; set => Corrente.Value = value; }

    public VezDoModelo(Action pedindo, Action obtida)
    {
        _pedindo = pedindo;
        _obtida = obtida;
    }

    public void Pedindo() => _pedindo();
    public void Obtida() => _obtida();

    private static readonly AsyncLocal<VezDoModelo> Corrente = new();
}
