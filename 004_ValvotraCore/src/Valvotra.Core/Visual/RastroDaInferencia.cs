using System;
using System.Threading;

namespace Valvotra.Core.Visual;

/// <summary>
/// O nome da chamada ao modelo que se faz em nome da requisição corrente.
///
/// O rastro atravessa o código por <see cref="AsyncLocal{T}"/>, que o .NET propaga sozinho pelos
/// awaits, sem passar parâmetro em cada chamada. A fase do modelo é lida, quando ligada, no
/// instante da consulta.
/// </summary>
public sealed class RastroDaInferencia
{
    /// <summary>
    /// An AsyncLocal value flows into awaited calls, but a reassignment inside a callee does not
    /// flow back to the caller. Marcar changes the shared object, so its changes are seen on both
    /// sides.
    /// </summary>
    private static readonly AsyncLocal<RastroDaInferencia> Corrente = new();

    /// <summary>O rastro desta requisição. <c>null</c> fora de uma marcada.</summary>
    public static RastroDaInferencia Atual { get => Corrente.Value; set => Corrente.Value = value; }

    private volatile string _id;
    private volatile string _tipo;

    public string Tipo => _tipo;
    public string Id => _id;

    internal void Marcar(string id, string tipo) { _id = id; _tipo = tipo; }

    public System.Threading.CancellationToken Interesse { get; init; }

    private volatile System.Func<FaseDaInferencia> _fase;

    internal void LigarFase(System.Func<FaseDaInferencia> fase) => _fase = fase;

    /// <summary>
    /// The function runs again on each read; null when no phase is linked.
    /// </summary>
    public FaseDaInferencia? Fase => _fase?.Invoke();

    public string Texto
        => _id is null || _tipo is null ? "-" : $"{_id}/{_tipo}";
}
