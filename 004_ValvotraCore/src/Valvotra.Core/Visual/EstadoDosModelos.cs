using System.Text.Json;

namespace Valvotra.Core.Visual;

/// <summary>
/// O "estado local" imposto pelo plano: por conjunto, a maior geração aceita, o
/// modelo, o espaço vetorial e quando foi aceita. Vive na raiz, fora das pastas
/// de geração, para que seja preservado na troca de geração.
/// </summary>
public sealed class EstadoDosModelos
{
    public sealed class EstadoDeUmConjunto
    {
        public int MaiorGeracaoAceita { get; set; }
        public string ModelVersion { get; set; } = "";
        public string EmbeddingSpaceId { get; set; } = "";
        public DateTimeOffset AceitoEm { get; set; }
    }

    private readonly string _arquivo;
    private Dictionary<string, EstadoDeUmConjunto> _porConjunto;
    private readonly object _trava = new();

    public EstadoDosModelos(string diretorio)
    {
        _arquivo = Path.Combine(diretorio, "estado-dos-modelos.json");
        try
        {
            // A missing, unreadable or corrupt file starts with an empty map, so every set reads
            // as generation 0 instead of the constructor throwing.
            _porConjunto = File.Exists(_arquivo)
                ? JsonSerializer.Deserialize<Dictionary<string, EstadoDeUmConjunto>>(File.ReadAllBytes(_arquivo))
                  ?? new()
                : new();
        }
        catch { _porConjunto = new(); }
    }

    /// <summary>
    /// 0 means no generation was ever accepted for this set.
    /// </summary>
    public int GeracaoAceita(string conjunto)
        => _porConjunto.TryGetValue(conjunto, out var e) ? e.MaiorGeracaoAceita : 0;

    public EstadoDeUmConjunto? Estado(string conjunto)
        => _porConjunto.TryGetValue(conjunto, out var e) ? e : null;

    private void Persistir()
    {
        // The full file is written beside the real one and then moved over it, so a failed write
        // leaves the previous state file in place.
        var tmp = _arquivo + ".novo";
        File.WriteAllBytes(tmp, JsonSerializer.SerializeToUtf8Bytes(_porConjunto));
        File.Move(tmp, _arquivo, overwrite: true);
    }

    public void Esquecer(string conjunto)
    {
        lock (_trava)
        {
            // Removing a set that has no entry writes nothing.
            if (!_porConjunto.Remove(conjunto)) return;
            Persistir();
        }
    }

    public enum Veredito { Aceitar, JaEstaNessaGeracao, RecusarPorDowngrade }

    /// <summary>Mesmo conjunto e geração mais baixa é rollback e é recusado.</summary>
    public Veredito Avaliar(string conjunto, int ofertada)
    {
        var aceita = GeracaoAceita(conjunto);
        // Example with accepted 3: offered 4 is accepted, 3 is already current, 2 is refused. With
        // nothing accepted (0), an offer of 0 or less is refused.
        if (ofertada > aceita) return Veredito.Aceitar;
        if (ofertada == aceita && aceita > 0) return Veredito.JaEstaNessaGeracao;
        return Veredito.RecusarPorDowngrade;
    }

    public void RegistrarAceitacao(ManifestoVisual m)
    {
        lock (_trava)
        {
            // This replaces the entry with whatever generation the manifest carries. The downgrade
            // check lives only in Avaliar.
            _porConjunto[m.ModelSetId] = new EstadoDeUmConjunto
            {
                MaiorGeracaoAceita = m.Generation,
                ModelVersion = m.ModelVersion,
                EmbeddingSpaceId = m.EmbeddingSpaceId,
                AceitoEm = DateTimeOffset.UtcNow,
            };
            Persistir();
        }
    }
}
