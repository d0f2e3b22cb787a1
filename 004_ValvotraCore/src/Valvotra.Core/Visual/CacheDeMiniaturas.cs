using System;
using System.Collections.Generic;

namespace Valvotra.Core.Visual;

/// <summary>
/// O cache LRU das miniaturas renderizadas da busca visual.
///
/// Guarda até <see cref="CapacidadePadrao"/> miniaturas (ou a capacidade
/// dada), indexadas por <c>rowKey + lado</c>: quem rende uma linha de novo a
/// reencontra pronta.
/// </summary>
/// <remarks>
/// Com o descarte injetado: toda miniatura que sai do cache, por capacidade,
/// substituição, limpeza ou encerramento, passa por ele. Depois do Dispose,
/// o que for guardado é descartado na hora e nada é encontrado.
/// </remarks>
public sealed class CacheDeMiniaturas<T> : IDisposable where T : class
{
    /// <summary>
    /// O teto padrão de miniaturas guardadas.
    /// </summary>
    public const int CapacidadePadrao = 64;

    private readonly LinkedList<string> _ordem = new();
    private readonly Dictionary<string, LinkedListNode<string>> _nos;
    private readonly Dictionary<string, T> _itens;
    private readonly int _capacidade;
    private readonly Action<T> _descartar;
    private bool _disposto;

    public CacheDeMiniaturas(Action<T> descartar, int capacidade = CapacidadePadrao)
    {
        ArgumentNullException.ThrowIfNull(descartar);
        // A capacity below 1 is rejected. With 0, every item would be discarded as soon as it was
        // stored.
        ArgumentOutOfRangeException.ThrowIfLessThan(capacidade, 1);
        _descartar = descartar;
        _capacidade = capacidade;
        // Keys are compared ordinally, so two row keys that differ only in case or culture rules
        // are separate entries. Both maps start sized to the capacity, because they never hold
        // more than one extra entry.
        _nos = new Dictionary<string, LinkedListNode<string>>(capacidade, StringComparer.Ordinal);
        _itens = new Dictionary<string, T>(capacidade, StringComparer.Ordinal);
    }

    /// <summary>
    /// A chave de uma miniatura: o lado e a rowKey, separados por "|".
    /// </summary>
    public static string Chave(string rowKey, int lado) => lado + "|" + rowKey;

    /// <summary>Quantas miniaturas estão guardadas agora.</summary>
    public int Guardadas => _itens.Count;

    /// <summary>Quantas miniaturas o cache descartou até agora.</summary>
    public int Descartadas { get; private set; }

    /// <summary>A miniatura guardada para a chave, se houver; o acerto a marca
    /// como usada há pouco.</summary>
    public bool TentarObter(string chave, out T valor)
    {
        if (_disposto || !_itens.TryGetValue(chave, out var encontrada))
        {
            valor = default!;
            return false;
        }
        // O acerto vira o item usado há pouco: fica na ponta oposta à de onde o
        // descarte sai. Sem remover o nó antes, o nó ainda pertence à lista e
        // AddFirst lança InvalidOperationException.
        var no = _nos[chave];
        _ordem.Remove(no);
        _ordem.AddFirst(no);
        valor = encontrada;
        return true;
    }

    /// <summary>Guarda a miniatura de uma linha; se a capacidade estourar, descarta a
    /// que faz mais tempo que ninguém a pede.</summary>
    public void Guardar(string chave, T valor)
    {
        ArgumentNullException.ThrowIfNull(valor);
        if (_disposto)
        {
            // Once disposed, the cache still takes ownership of the value and discards it at once,
            // so the caller never has to discard it.
            Descartar(valor);
            return;
        }
        if (_itens.TryGetValue(chave, out var anterior))
        {
            // A miniatura velha é descartada e a nova fica como usada há pouco.
            if (!ReferenceEquals(anterior, valor)) Descartar(anterior);
            _itens[chave] = valor;
            var no = _nos[chave];
            _ordem.Remove(no);
            _ordem.AddFirst(no);
            return;
        }
        _itens[chave] = valor;
        _nos[chave] = _ordem.AddFirst(chave);
        while (_itens.Count > _capacidade)
        {
            // The tail is always the least recently used entry, because both hits and stores move
            // their node to the front.
            var ultimo = _ordem.Last;
            if (ultimo is null) break;
            var chaveDescartada = ultimo.Value;
            _ordem.RemoveLast();
            _nos.Remove(chaveDescartada);
            if (_itens.Remove(chaveDescartada, out var descartada))
            {
                Descartar(descartada);
            }
        }
    }

    /// <summary>Descarta todas as miniaturas (troca de página, lado ou pasta).</summary>
    public void Limpar()
    {
        foreach (var miniatura in _itens.Values)
        {
            Descartar(miniatura);
        }
        _itens.Clear();
        _nos.Clear();
        _ordem.Clear();
    }

    private void Descartar(T valor)
    {
        // The count goes up before the callback runs, so a discard is counted even if the callback
        // throws.
        Descartadas++;
        _descartar(valor);
    }

    /// <summary>Descarta tudo, exatamente como <see cref="Limpar"/>; depois
    /// disso o cache não guarda mais nada.</summary>
    public void Dispose()
    {
        // A second Dispose does nothing, so no miniature is discarded twice.
        if (_disposto) return;
        Limpar();
        _disposto = true;
    }
}
