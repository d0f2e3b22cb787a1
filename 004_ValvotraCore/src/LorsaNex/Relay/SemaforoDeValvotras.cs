using System.Text.Json;

namespace LorsaNex.Relay;

/// <summary>
/// O semáforo dos Valvotras vistos pelo relay. Em <i>verde</i> quem está presente, ou saiu
/// há menos que a carência; em <i>vermelho</i> quem se anunciou antes e está ausente além
/// da carência; em <i>cinza</i> quem nunca se anunciou, quem anuncia "ios", ou todos quando
/// não há canal. Quem já se anunciou, e com que sistema, é lembrado entre reinícios.
/// </summary>
internal sealed class SemaforoDeValvotras
{
    /// <summary>
    /// Quanto o Valvotra que saiu da sala segue em verde antes de ficar vermelho.
    /// </summary>
    internal static readonly TimeSpan CarenciaDoVermelho = TimeSpan.FromSeconds(20);

    private readonly string _caminhoDosConhecidos;
    private readonly TimeSpan _carencia;
    private readonly Object _trava = new();
    private readonly Dictionary<String, DateTimeOffset> _ausentesDesde = new();
    private readonly Conta.UltimaAtividadeConhecida _atividade;

    /// <summary>Há um canal ANUNCIADO: sem ele, nada aqui vale.</summary>
    private Boolean _temCanal;
    private HashSet<String> _presentes = new();

    /// <summary>
    /// Os que já foram vistos na sala, e qual sistema cada um anuncia. Sobrevive reinício
    /// (<c>presenca.json</c>, local) porque o painel pode abrir antes de a sala ser visitada.
    /// </summary>
    private Dictionary<String, String> _jaAnunciaram;

    internal SemaforoDeValvotras(String? caminhoDosConhecidos = null, TimeSpan? carencia = null)
    {
        _caminhoDosConhecidos = caminhoDosConhecidos ?? CaminhoPadrao();
        _carencia = carencia ?? CarenciaDoVermelho;
        _jaAnunciaram = Ler();
        _atividade = new Conta.UltimaAtividadeConhecida(
            Path.Combine(Path.GetDirectoryName(_caminhoDosConhecidos) ?? "", "ultima-presenca"));
    }

    /// <summary>A conta com que o aparelho se conectou.</summary>
    internal void UsarConta(String? userId) => _atividade.UsarConta(userId);

    /// <summary>Par-Valvotra → último momento em que ele foi visto na sala.</summary>
    internal IReadOnlyDictionary<String, DateTimeOffset> UltimasPresencas() => _atividade.Todos();

    internal Action<IReadOnlyCollection<string>>? AoVerPresentes { get; set; }

    internal bool TemCanal { get { lock (_trava) return _temCanal; } }

    internal static string CaminhoPadrao() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Valvotra", "presenca.json");

    internal DisponibilidadeDoValvotra Disponibilidade(string valvotraId)
    {
        lock (_trava) return DisponibilidadeSemTrava(valvotraId);
    }

    private DisponibilidadeDoValvotra DisponibilidadeSemTrava(string valvotraId)
    {
        if (!_temCanal) return DisponibilidadeDoValvotra.Desconhecida;
        if (_presentes.Contains(valvotraId)) return DisponibilidadeDoValvotra.Disponivel;
        // Nunca anunciado: cinza, não vermelho.
        if (!_jaAnunciaram.TryGetValue(valvotraId, out var sistema)) return DisponibilidadeDoValvotra.Desconhecida;
        if (string.Equals(sistema, "ios", StringComparison.OrdinalIgnoreCase)) return DisponibilidadeDoValvotra.Desconhecida;
        return _ausentesDesde.TryGetValue(valvotraId, out var sumiuEm)
               && DateTimeOffset.Now - sumiuEm >= _carencia
            ? DisponibilidadeDoValvotra.Indisponivel
            : DisponibilidadeDoValvotra.Disponivel;
    }

        /// <summary>
        /// O estado do semáforo por Par-Valvotra: verde (presente ou ainda na carência),
        /// vermelho (sumiu de vez) e cinza (nunca o vimos).
        /// </summary>
        internal IReadOnlyDictionary<String, String> Cores()
        {
            lock (_trava)
            {
                var ids = new HashSet<String>(_jaAnunciaram.Keys, StringComparer.Ordinal);
                ids.UnionWith(_presentes);
                var cores = new Dictionary<String, String>(StringComparer.Ordinal);
                foreach (var id in ids)
                    cores[id] = DisponibilidadeSemTrava(id) switch
                    {
                        DisponibilidadeDoValvotra.Disponivel => "verde",
                        DisponibilidadeDoValvotra.Indisponivel => "vermelho",
                        _ => "cinza",
                    };
                return cores;
            }
        }

    internal bool EstaDisponivel(string valvotraId)
    {
        lock (_trava) return _temCanal && _presentes.Contains(valvotraId);
    }

        internal void RetratoCompleto(IReadOnlyDictionary<String, String> anunciantes)
        {
            String[] vistos;
            lock (_trava)
            {
                _temCanal = true;
                _presentes = [.. anunciantes.Keys];
                AprenderQuemAnuncia(anunciantes);
                var agora = DateTimeOffset.Now;
                // Quem já estava ausente guarda o instante; quem não constava entra já vencido.
                var novosAusentes = new Dictionary<String, DateTimeOffset>();
                foreach (var id in _jaAnunciaram.Keys)
                    if (!_presentes.Contains(id))
                        novosAusentes[id] = _ausentesDesde.TryGetValue(id, out var desde)
                            ? desde : agora - _carencia;
                _ausentesDesde.Clear();
                foreach (var (id, desde) in novosAusentes) _ausentesDesde[id] = desde;
                _atividade.ObservouPresentes(_presentes, agora);
                vistos = [.. _presentes];
            }
            Avisar(vistos);
        }

        internal void Mudanca(
            IReadOnlyDictionary<String, String> entraram,
            IReadOnlyDictionary<String, String> sairam)
        {
            String[] vistos;
            lock (_trava)
            {
                if (!_temCanal) return; // sem canal anunciado, nada existe aqui
                _presentes.UnionWith(entraram.Keys);
                _presentes.ExceptWith(sairam.Keys);
                AprenderQuemAnuncia(entraram);
                foreach (var id in entraram.Keys) _ausentesDesde.Remove(id);
                var agora = DateTimeOffset.Now;
                foreach (var id in sairam.Keys) _ausentesDesde.TryAdd(id, agora);
                _atividade.ObservouPresentes(entraram.Keys, agora);
                vistos = [.. entraram.Keys];
            }
            Avisar(vistos);
        }

    private void Avisar(String[] vistos)
    {
        if (vistos.Length == 0 || AoVerPresentes is not { } aviso) return;
        try
        {
            aviso(vistos);
        }
        catch (Exception)
        {
            // Quem escuta não derruba o semáforo.
        }
    }

    internal void PerdemosOCanal()
    {
        lock (_trava)
        {
            _temCanal = false;
            _presentes.Clear();
        }
    }

    private void AprenderQuemAnuncia(IEnumerable<KeyValuePair<string, string>> anunciantes)
    {
        var anotou = false;
        foreach (var (id, sistema) in anunciantes)
        {
            if (sistema.Length == 0) { _jaAnunciaram.TryAdd(id, sistema); continue; }
            if (_jaAnunciaram.TryGetValue(id, out var anterior) && anterior == sistema) continue;
            _jaAnunciaram[id] = sistema;
            anotou = true;
        }
        if (anotou) Gravar(_jaAnunciaram);
    }

    private Dictionary<string, string> Ler()
    {
        try
        {
            if (!File.Exists(_caminhoDosConhecidos))
                return new Dictionary<string, string>(StringComparer.Ordinal);
            return JsonSerializer
                       .Deserialize<Dictionary<string, string>>(File.ReadAllText(_caminhoDosConhecidos))
                       is { } lidos
                ? new Dictionary<string, string>(lidos, StringComparer.Ordinal)
                : new Dictionary<string, string>(StringComparer.Ordinal);
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            // Memória ausente não é erro do painel: todo mundo continua cinza.
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }
    }

    private void Gravar(Dictionary<string, string> ids)
    {
        try
        {
            var diretorio = Path.GetDirectoryName(_caminhoDosConhecidos);
            if (!string.IsNullOrEmpty(diretorio)) Directory.CreateDirectory(diretorio);
            File.WriteAllText(_caminhoDosConhecidos, JsonSerializer.Serialize(ids));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Perder a memória do cinza-vs-vermelho custa clareza, nunca o funcionamento.
        }
    }

}
