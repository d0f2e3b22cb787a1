using System.Globalization;
using System.Text.Json;

namespace LorsaNex.Conta;

/// <summary>
/// O último momento em que cada aparelho da conta foi visto ativo (na sala de presença ou na lista do servidor),
/// guardado por conta num arquivo ao lado dos outros dados locais. Só avança: uma hora mais velha que a conhecida
/// não apaga a mais nova.
/// </summary>
internal sealed class UltimaAtividadeConhecida
{
    private readonly string _base;
    private readonly Func<DateTimeOffset> _agora;
    private readonly Action<string>? _diario;
    private readonly Lock _trava = new();
    private readonly Dictionary<string, DateTimeOffset> _vistos = new(StringComparer.OrdinalIgnoreCase);
    private string? _caminho;

    /// <param name="caminhoBase">O caminho sem a conta; o arquivo é <c>&lt;base&gt;-&lt;userId&gt;.json</c>.</param>
    /// <param name="agora">O relógio, para não gravar um instante adiantado.</param>
    /// <param name="diario">Uma linha no diário quando o arquivo não se deixa gravar.</param>
    internal UltimaAtividadeConhecida(string caminhoBase, Func<DateTimeOffset>? agora = null, Action<string>? diario = null)
    {
        _base = caminhoBase;
        _agora = agora ?? (() => DateTimeOffset.Now);
        _diario = diario;
    }

    internal static string CaminhoPadrao(string nome) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valvotra", nome);

    /// <summary>A conta conectada; troca o arquivo e relê. Sem conta, nada é lembrado.</summary>
    internal void UsarConta(string? userId)
    {
        lock (_trava)
        {
            var caminho = string.IsNullOrWhiteSpace(userId) ? null : $"{_base}-{userId}.json";
            if (caminho == _caminho) return;
            _caminho = caminho;
            _vistos.Clear();
            if (caminho is null) return;
            try
            {
                if (!File.Exists(caminho)) return;
                using var doc = JsonDocument.Parse(File.ReadAllBytes(caminho));
                foreach (var p in doc.RootElement.EnumerateObject())
                    if (p.Value.ValueKind == JsonValueKind.String
                        && DateTimeOffset.TryParse(p.Value.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var visto))
                        _vistos[p.Name] = visto;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
            {
                _vistos.Clear();
            }
        }
    }

    /// <summary>Registra que <paramref name="id"/> foi visto em <paramref name="visto"/>; <c>true</c> se avançou.</summary>
    internal bool Registrar(string id, DateTimeOffset? visto)
    {
        if (visto is not { } quando) return false;
        lock (_trava)
        {
            if (!Avancar(id, quando)) return false;
            Gravar();
            return true;
        }
    }

    /// <summary>Os aparelhos presentes na sala agora.</summary>
    internal void ObservouPresentes(IEnumerable<string> ids, DateTimeOffset agora)
    {
        lock (_trava)
        {
            var mudou = false;
            foreach (var id in ids) mudou |= Avancar(id, agora);
            if (mudou) Gravar();
        }
    }

    internal DateTimeOffset? De(string id)
    {
        lock (_trava) return _vistos.TryGetValue(id, out var visto) ? visto : null;
    }

    internal IReadOnlyDictionary<string, DateTimeOffset> Todos()
    {
        lock (_trava) return new Dictionary<string, DateTimeOffset>(_vistos, StringComparer.OrdinalIgnoreCase);
    }

    private bool Avancar(string id, DateTimeOffset quando)
    {
        // Um instante no futuro (relógio de outro aparelho adiantado) fica no agora.
        var agora = _agora();
        if (quando > agora) quando = agora;
        if (_vistos.TryGetValue(id, out var conhecido) && conhecido >= quando) return false;
        _vistos[id] = quando;
        return true;
    }

    private void Gravar()
    {
        if (_caminho is null) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_caminho)!);
            using var memoria = new MemoryStream();
            using (var w = new Utf8JsonWriter(memoria))
            {
                w.WriteStartObject();
                foreach (var (id, visto) in _vistos) w.WriteString(id, visto.ToString("O", CultureInfo.InvariantCulture));
                w.WriteEndObject();
            }
            var temporario = _caminho + ".tmp";
            File.WriteAllBytes(temporario, memoria.ToArray());
            File.Move(temporario, _caminho, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _diario?.Invoke($"ÚLTIMA ATIVIDADE — não gravou ({e.GetType().Name})");
        }
    }
}

/// <summary>A última atividade de um aparelho, em texto para a tela.</summary>
internal static class TextoDaUltimaAtividade
{
    /// <summary>"Visto agora", "visto há 5 min", "visto há 3 h", "visto ontem", "visto em 02/12"; <c>null</c> sem data.</summary>
    internal static string? Detalhe(DateTimeOffset? visto, DateTimeOffset agora)
    {
        if (visto is not { } v) return null;
        var passou = agora - v;
        if (passou < TimeSpan.FromMinutes(1)) return "visto agora";
        if (passou < TimeSpan.FromHours(1)) return $"visto há {(int)passou.TotalMinutes} min";
        if (passou < TimeSpan.FromHours(24) && v.ToLocalTime().Date == agora.ToLocalTime().Date)
            return $"visto há {(int)passou.TotalHours} h";
        if (v.ToLocalTime().Date == agora.ToLocalTime().Date.AddDays(-1)) return "visto ontem";
        var local = v.ToLocalTime();
        return local.Year == agora.ToLocalTime().Year
            ? $"visto em {local.Day:00}/{local.Month:00}"
            : $"visto em {local.Day:00}/{local.Month:00}/{local.Year:0000}";
    }

    /// <summary>No cartão: nada com o aparelho ligado; senão, a última atividade conhecida.</summary>
    internal static string? DetalheNoCartao(bool ligado, DateTimeOffset? visto, DateTimeOffset agora) =>
        ligado ? null : Detalhe(visto, agora);
}
