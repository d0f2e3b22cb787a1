using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Valvotra.Core.Visual;

/// <summary>
/// A chave de uma miniatura remota: o aparelho, a cópia, a assinatura e a
/// variante da renderização.
/// </summary>
/// <remarks>
/// Campos primitivos: igualdade e hash vêm de graça, e o descarte por aparelho
/// varre as chaves do cache sem montar lista paralela. O id do aparelho é
/// normalizado para GUID em <see cref="De"/>, para o mesmo GUID em caixas
/// diferentes não virar duas entradas.
/// </remarks>
internal readonly record struct ChaveDeMiniaturaRemota(
    string ValvotraId,
    string RowKey,
    string Assinatura,
    string Variante)
{
    internal static ChaveDeMiniaturaRemota De(string valvotraId, string rowKey, string assinatura)
    {
        return new ChaveDeMiniaturaRemota(
            Guid.TryParse(valvotraId, out var id) ? id.ToString() : valvotraId,
            rowKey,
            assinatura ?? "",
            "256|jpeg|1");
    }
}

/// <summary>
/// O cache das miniaturas remotas limitado pelos bytes que ocupam na memória
/// do programa, do usado há mais tempo para o mais recente.
/// </summary>
/// <remarks>
/// Uma miniatura cujo custo sozinho passa do teto não é guardada e vai direto
/// para o descarte.
/// </remarks>
internal sealed class CacheDeMiniaturasRemotas<T> : IDisposable where T : class
{
    /// <summary>
    /// O teto padrão de bytes de miniaturas: 64 MiB.
    /// </summary>
    internal const long TetoPadrao = 64L * 1024 * 1024;

    internal const long TetoReduzido = 32L * 1024 * 1024;
    internal const long MemoriaPequena = 8L * 1024 * 1024 * 1024;

    internal static long TetoPara(long memoriaFisicaBytes) =>
    // Sem medição (zero ou negativo) ou com 8 GiB ou mais, o teto padrão; abaixo disso, o reduzido.
    memoriaFisicaBytes <= 0 || memoriaFisicaBytes >= MemoriaPequena ? TetoPadrao : TetoReduzido;

    internal static long CustoDecodificado(int largura, int altura) =>
        (long)Math.Max(0, largura) * Math.Max(0, altura) * 4L;

    private readonly Func<T, long> _custo;
    private readonly Action<T>? _descartar;
    private readonly Lock _trava = new();
    private readonly LinkedList<(ChaveDeMiniaturaRemota Chave, T Imagem, long Custo)> _ordem = new();
    private readonly Dictionary<ChaveDeMiniaturaRemota, LinkedListNode<(ChaveDeMiniaturaRemota Chave, T Imagem, long Custo)>> _porChave = new();
    private long _bytes;

    internal CacheDeMiniaturasRemotas(long tetoDeBytes, Func<T, long> custo, Action<T>? descartar = null)
    {
        TetoDeBytes = Math.Max(1, tetoDeBytes);
        _custo = custo;
        _descartar = descartar;
    }

    internal long TetoDeBytes { get; }

    internal long BytesEmUso
    {
        get { using (_trava.EnterScope()) return _bytes; }
    }

    internal int Quantidade
    {
        get { using (_trava.EnterScope()) return _porChave.Count; }
    }

    internal bool Contem(ChaveDeMiniaturaRemota chave)
    {
        using (_trava.EnterScope())
        {
            return _porChave.ContainsKey(chave);
        }
    }

    internal bool TentarObter(ChaveDeMiniaturaRemota chave, out T imagem)
    {
        using (_trava.EnterScope())
        {
            if (_porChave.TryGetValue(chave, out var no))
            {
                _ordem.Remove(no);
                _ordem.AddFirst(no);
                imagem = no.Value.Imagem;
                return true;
            }
        }
        imagem = null!;
        return false;
    }

    internal bool Guardar(ChaveDeMiniaturaRemota chave, T imagem)
    {
        var custo = Math.Max(1, _custo(imagem));
        var descartados = new List<T>();
        bool guardou;
        using (_trava.EnterScope())
        {
            if (_porChave.TryGetValue(chave, out var existente))
            {
                _ordem.Remove(existente);
                _porChave.Remove(chave);
                _bytes -= existente.Value.Custo;
                if (!ReferenceEquals(existente.Value.Imagem, imagem))
                {
                    // A imagem antiga sai, a não ser que seja a mesma.
                    descartados.Add(existente.Value.Imagem);
                }
            }
            if (custo > TetoDeBytes)
            {
                descartados.Add(imagem);
                guardou = false;
            }
            else
            {
                while (_bytes + custo > TetoDeBytes && _ordem.Last is { } ultimo)
                {
                    _ordem.RemoveLast();
                    _porChave.Remove(ultimo.Value.Chave);
                    _bytes -= ultimo.Value.Custo;
                    descartados.Add(ultimo.Value.Imagem);
                }
                _porChave[chave] = _ordem.AddFirst((chave, imagem, custo));
                _bytes += custo;
                guardou = true;
            }
        }
        foreach (var descartada in descartados)
        {
            _descartar?.Invoke(descartada);
        }
        return guardou;
    }

    /// <summary>
    /// Solta as miniaturas cacheadas de um aparelho e devolve quantas saíram.
    /// </summary>
    internal int LimparAparelho(string valvotraId)
    {
        var id = Guid.TryParse(valvotraId, out var guid) ? guid.ToString() : valvotraId;
        var retirados = new List<T>();
        using (_trava.EnterScope())
        {
            foreach (var chave in _porChave.Keys.Where(k => k.ValvotraId == id).ToArray())
            {
                var no = _porChave[chave];
                _ordem.Remove(no);
                _porChave.Remove(chave);
                _bytes -= no.Value.Custo;
                retirados.Add(no.Value.Imagem);
            }
        }
        foreach (var imagem in retirados)
        {
            _descartar?.Invoke(imagem);
        }
        return retirados.Count;
    }

    /// <summary>Os aparelhos com miniatura cacheada.</summary>
    internal IReadOnlyCollection<string> Aparelhos()
    {
        using (_trava.EnterScope())
        {
            return _porChave.Keys.Select(k => k.ValvotraId).Distinct().ToArray();
        }
    }

    internal void Limpar()
    {
        T[] descartados;
        using (_trava.EnterScope())
        {
            descartados = _ordem.Select(n => n.Imagem).ToArray();
            _ordem.Clear();
            _porChave.Clear();
            _bytes = 0;
        }
        foreach (var imagem in descartados)
        {
            _descartar?.Invoke(imagem);
        }
    }

    public void Dispose() => Limpar();
}
