using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Valvotra.Core.Visual;

/// <summary>
/// O registro do "pede uma vez": no máximo um pedido de miniatura em voo por imagem, e uma
/// imagem cujo pedido falhou não é pedida de novo enquanto continuar entre as visíveis.
/// </summary>
public sealed class InteresseDeMiniaturasTextuais
{
    private readonly Dictionary<string, (long Bilhete, CancellationTokenSource Fio)> _emVoo = new Dictionary<string, (long, CancellationTokenSource)>(StringComparer.Ordinal);
    private readonly HashSet<string> _falharam = new HashSet<string>(StringComparer.Ordinal);
    private long _proximo;

    /// <summary>
    /// O pedido, quando a imagem precisa de um: nada se já está no cache, já está em voo ou já
    /// falhou.
    /// </summary>
    public (PedidoDeMiniaturaTextual Pedido, long Bilhete, CancellationToken Fio)? Interessar(PedidoDeMiniaturaTextual pedido, bool jaNoCache)
    {
        if (jaNoCache || _emVoo.ContainsKey(pedido.RowKey) || _falharam.Contains(pedido.RowKey))
            return null;
        // The ticket grows with every request, so a late answer from a cancelled or replaced
        // request never matches the current one in Concluir.
        long bilhete = ++_proximo;
        var fio = new CancellationTokenSource();
        _emVoo[pedido.RowKey] = (bilhete, fio);
        return (pedido, bilhete, fio.Token);
    }

    /// <summary>
    /// A troca do resultado da busca: os pedidos em voo que a vista nova não mostra são
    /// cancelados, e o registro de falhas fica só com as imagens que ela mostra.
    /// </summary>
    public void ManterSomente(IEnumerable<string> visiveis)
    {
        var manter = new HashSet<string>(visiveis, StringComparer.Ordinal);
        // ToList copies the keys first, because removing from the dictionary while enumerating it
        // would throw.
        foreach (var k in _emVoo.Keys.Where(k => !manter.Contains(k)).ToList())
        {
            _emVoo[k].Fio.Cancel();
            _emVoo[k].Fio.Dispose();
            _emVoo.Remove(k);
        }
        // Failures of images no longer shown are forgotten, so such an image is requested again if
        // it reappears.
        _falharam.RemoveWhere(k => !manter.Contains(k));
    }

    /// <summary>O bilhete voltou. <c>false</c> quando o bilhete não é mais o vigente para a imagem
    /// ou quando a miniatura não foi obtida; neste caso a imagem fica marcada como falha.</summary>
    public bool Concluir(string rowKey, long bilhete, bool obteve)
    {
        // A stale ticket changes nothing: the current request stays in flight and is not marked as
        // failed.
        if (!_emVoo.TryGetValue(rowKey, out var v) || v.Bilhete != bilhete)
            return false;
        v.Fio.Dispose();
        _emVoo.Remove(rowKey);
        if (!obteve)
            _falharam.Add(rowKey);
        return obteve;
    }

    public int EmVoo => _emVoo.Count;

    /// <summary>
    /// Cancels every request in flight and forgets every failure.
    /// </summary>
    public void Limpar() => ManterSomente(System.Array.Empty<string>());
}
