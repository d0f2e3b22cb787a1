using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Valvotra.Core.Visual;

/// <summary>
/// O desfecho de pedir uma miniatura ao serviço: a imagem pronta, o motivo
/// escrito para o log, os bytes recebidos e o JPEG recebido.
/// A miniatura pode ser <c>null</c>.
/// </summary>
internal sealed record ResultadoDeMiniaturaRemota<T>(T? Imagem, string Motivo, long BytesRecebidos = 0, byte[]? Jpeg = null) where T : class;

/// <summary>
/// Os JPEGs das miniaturas remotas retidos pela pesquisa, limitados pelos bytes
/// que ocupam e soltos a partir do usado há mais tempo.
/// </summary>
/// <remarks>
/// Um JPEG vazio ou maior que o teto não é retido.
/// </remarks>
internal sealed class RetencaoDaPesquisa
{
    /// <summary>
    /// O teto padrão de bytes retidos: 24 MiB.
    /// </summary>
    internal const long TetoPadrao = 24L * 1024 * 1024;

    internal RetencaoDaPesquisa(long tetoDeBytes = TetoPadrao)
    {
        TetoDeBytes = Math.Max(1L, tetoDeBytes);
    }

    internal long TetoDeBytes { get; }
    private readonly Lock _trava = new();
    private readonly LinkedList<(ChaveDeMiniaturaRemota Chave, byte[] Jpeg)> _ordem = new();
    private readonly Dictionary<ChaveDeMiniaturaRemota, LinkedListNode<(ChaveDeMiniaturaRemota Chave, byte[] Jpeg)>> _porChave = new();
    private long _bytes;

    internal long BytesEmUso
    {
        get { using (_trava.EnterScope()) return _bytes; }
    }

    internal int Quantidade
    {
        get { using (_trava.EnterScope()) return _porChave.Count; }
    }

    /// <summary>
    /// Se a chave está retida.
    /// </summary>
    internal bool Contem(ChaveDeMiniaturaRemota chave)
    {
        using (_trava.EnterScope())
        {
            return _porChave.ContainsKey(chave);
        }
    }

    internal bool TentarObter(ChaveDeMiniaturaRemota chave, out byte[] jpeg)
    {
        using (_trava.EnterScope())
        {
            if (_porChave.TryGetValue(chave, out var no))
            {
                _ordem.Remove(no);
                _ordem.AddFirst(no);
                jpeg = no.Value.Jpeg;
                return true;
            }
        }
        jpeg = null!;
        return false;
    }

    internal void Reter(ChaveDeMiniaturaRemota chave, byte[] jpeg)
    {
        if (jpeg.Length == 0 || jpeg.Length > TetoDeBytes)
        {
            return;
        }
        using (_trava.EnterScope())
        {
            Remover(chave);
            while (_bytes + jpeg.Length > TetoDeBytes && _ordem.Last is { } ultimo)
            {
                _ordem.RemoveLast();
                _porChave.Remove(ultimo.Value.Chave);
                _bytes -= ultimo.Value.Jpeg.Length;
            }
            _porChave[chave] = _ordem.AddFirst((chave, jpeg));
            _bytes += jpeg.Length;
        }
    }

    internal void Esquecer(ChaveDeMiniaturaRemota chave)
    {
        using (_trava.EnterScope())
        {
            Remover(chave);
        }
    }

    internal IReadOnlyCollection<string> Aparelhos()
    {
        using (_trava.EnterScope())
        {
            return _porChave.Keys.Select(k => k.ValvotraId).Distinct().ToArray();
        }
    }

    internal int LimparAparelho(string valvotraId)
    {
        var id = Guid.TryParse(valvotraId, out var guid) ? guid.ToString() : valvotraId;
        using (_trava.EnterScope())
        {
            var removidas = 0;
            foreach (var chave in _porChave.Keys.Where(k => k.ValvotraId == id).ToArray())
            {
                Remover(chave);
                removidas++;
            }
            return removidas;
        }
    }

    internal void Limpar()
    {
        using (_trava.EnterScope()) { _ordem.Clear(); _porChave.Clear(); _bytes = 0; }
    }

    private void Remover(ChaveDeMiniaturaRemota chave)
    {
        if (!_porChave.Remove(chave, out var no))
        {
            return;
        }
        _ordem.Remove(no);
        _bytes -= no.Value.Jpeg.Length;
    }
}
