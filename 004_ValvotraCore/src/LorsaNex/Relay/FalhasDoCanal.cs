using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.RegularExpressions;
using System.Threading;

namespace LorsaNex.Relay;

/// <summary>
/// Por que o canal caiu, explicado de um jeito que o atendente leia e entenda — e isso importa tanto
/// para o diagnóstico quanto para a decisão de insistir.
/// </summary>
internal enum CategoriaDaFalhaDoCanal
{
    /// <summary>Sem saída que sirva agora: soquete derrubado, DNS recusado, IP trocado em silêncio.</summary>
    Rede,
    /// <summary>A credencial foi recusada — renovar; repetir não adianta.</summary>
    Token,
    /// <summary>O Edge recusou do outro lado — canal errado, instância caída; repetir pouco adianta.</summary>
    Protocolo,
    /// <summary>O soquete deu como vivo mas não vem nada — suspensão do aparelho ou troca de rede escondida.</summary>
    Silencio,
}

/// <summary>
/// Recusa do próprio Relay no handshake — o Reason que o Edge mandou.
/// </summary>
internal sealed class RecusaDoRelayException : Exception
{
    public RecusaDoRelayException(string mensagem, bool deCredencial) : base(mensagem)
    {
        DeCredencial = deCredencial;
    }

    internal bool DeCredencial { get; }

    /// <summary>
    /// Se o motivo do handshake parece ser de credencial (token, JWT, expirado, não autorizado).
    /// </summary>
    internal static bool PareceCredencial(string detalhe)
    {
        string d = (detalhe ?? "").ToLowerInvariant();
        return d.Contains("token", StringComparison.Ordinal)
            || d.Contains("jwt", StringComparison.Ordinal)
            || d.Contains("expired", StringComparison.Ordinal)
            || d.Contains("unauthorized", StringComparison.Ordinal)
            || d.Contains("auth", StringComparison.Ordinal);
    }
}

/// <summary>
/// Não há credencial disponível para renovar o canal. Classificada como falha de token.
/// </summary>
internal sealed class CredencialIndisponivelException : Exception
{
    public CredencialIndisponivelException(string mensagem) : base(mensagem) { }
}

/// <summary>
/// Espera antes de tentar o Relay de novo: exponencial e com sorteio — base 5 s, dobrando, teto 2 min,
/// ±20% de jitter. O contador zera quando a conexão dura um minuto, nunca num erro, e zera também
/// quando a rede muda.
/// </summary>
internal sealed class PoliticaDeReconexao
{
    internal static readonly TimeSpan Base = TimeSpan.FromSeconds(5);
    internal static readonly TimeSpan Teto = TimeSpan.FromMinutes(2);
    internal static readonly TimeSpan DuracaoQueContaComoSucesso = TimeSpan.FromSeconds(60);

    /// <summary>±20%.</summary>
    private const double Jitter = 0.2;

    private readonly Func<double> _sorteio;
    private readonly TimeSpan _base;
    private readonly TimeSpan _teto;

    internal PoliticaDeReconexao(Func<double>? sorteio = null, TimeSpan? baseEspera = null, TimeSpan? teto = null)
    {
        _sorteio = sorteio ?? Random.Shared.NextDouble;
        _base = baseEspera ?? Base;
        _teto = teto ?? Teto;
    }

    internal int FalhasSeguidas { get; private set; }

    /// <summary>A próxima espera — e conta a falha.</summary>
    internal TimeSpan ProximaEspera()
    {
        FalhasSeguidas++;
        double ms = Math.Min(_teto.TotalMilliseconds, _base.TotalMilliseconds * Math.Pow(2, Math.Min(FalhasSeguidas - 1, 20)));
        double fator = 1 + Jitter * (2 * _sorteio() - 1);   // 0.8 .. 1.2
        return TimeSpan.FromMilliseconds(ms * fator);
    }

    /// <summary>Depois de uma conexão que durou — o contador zera, e a espera cai para a base.</summary>
    internal void ConexaoDurou(TimeSpan duracao)
    {
        if (duracao >= DuracaoQueContaComoSucesso)
            FalhasSeguidas = 0;
    }

    /// <summary>Rede que acabou de mudar não herda a espera longa da rede anterior.</summary>
    internal void RedeMudou() => FalhasSeguidas = 0;
}

/// <summary>
/// O critério de "o Relay está mudo" do canal autenticado: receber quadros basta.
/// <para>
/// Dois prazos:
/// <list type="bullet">
///   <item><description><see cref="SilencioMaximo"/>: nenhum quadro recebido nesse tempo.</description></item>
///   <item><description><see cref="PrazoDaSonda"/>: depois da troca de rede, um quadro tem de chegar até esse prazo.</description></item>
/// </list>
/// </para>
/// </summary>
internal sealed class VigiaDeSilencio
{
    internal static readonly TimeSpan SilencioMaximo = TimeSpan.FromSeconds(70);
    internal static readonly TimeSpan PrazoDaSonda = TimeSpan.FromSeconds(15);

    private long _ultimoQuadroMs;
    private long? _sondaEmMs;

    public VigiaDeSilencio(long agoraMs) => _ultimoQuadroMs = agoraMs;

    internal void QuadroChegou(long agoraMs) => Interlocked.Exchange(ref _ultimoQuadroMs, agoraMs);

    /// <summary>A sonda, uma vez, na mudança de rede.</summary>
    internal void Sondou(long agoraMs) => _sondaEmMs ??= agoraMs;

    /// <summary>O motivo da falha — ou nada, se o canal ainda dá sinal de vida.</summary>
    internal string? Morta(long agoraMs)
    {
        long ultimo = Interlocked.Read(ref _ultimoQuadroMs);

        // Um quadro depois da sonda é a resposta dela.
        if (_sondaEmMs is { } sondaEm)
        {
            if (ultimo >= sondaEm) _sondaEmMs = null;
            else if (agoraMs - sondaEm >= PrazoDaSonda.TotalMilliseconds)
                return $"sem resposta {(agoraMs - sondaEm) / 1000} s depois da sonda de troca de rede";
        }

        long parado = agoraMs - ultimo;
        if (parado < SilencioMaximo.TotalMilliseconds) return null;
        return $"nenhum quadro do Relay há {parado / 1000} s (suspensão, troca de rede ou conexão meio-aberta)";
    }

    /// <summary>
    /// Quanto a espera do ciclo ainda tem de prazo: durante a sonda, o que falta dos 15 s (no mínimo
    /// 100 ms, no máximo a espera normal). Fora da sonda, a espera normal não muda.
    /// </summary>
    internal TimeSpan AteOProximoPrazo(long agoraMs, TimeSpan normal)
    {
        if (_sondaEmMs is not { } sondaEm) return normal;
        return TimeSpan.FromMilliseconds(Math.Clamp(PrazoDaSonda.TotalMilliseconds - (agoraMs - sondaEm), 100, normal.TotalMilliseconds));
    }
}

/// <summary>Classificação do que derrubou a conexão — e o texto que sai disso.</summary>
internal static partial class FalhaDoCanal
{
    /// <summary>
    /// A classificação. A ordem não é estética: o silêncio do canal herda <c>TimeoutException</c>, e
    /// o 401/403 do Upgrade vem dentro de uma <c>WebSocketException</c> — sem os testes anteriores,
    /// esses casos virariam "rede".
    /// </summary>
    internal static CategoriaDaFalhaDoCanal Classificar(Exception erro) => erro switch
    {
        CredencialIndisponivelException => CategoriaDaFalhaDoCanal.Token,
        RecusaDoRelayException falha => falha.DeCredencial ? CategoriaDaFalhaDoCanal.Token : CategoriaDaFalhaDoCanal.Protocolo,
        SilencioDoCanalException => CategoriaDaFalhaDoCanal.Silencio,
        // 401/403 no Upgrade é token do Edge recusado (mesmo significado do Reason no handshake).
        WebSocketException { InnerException: HttpRequestException { StatusCode: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden } } => CategoriaDaFalhaDoCanal.Token,
        WebSocketException or HttpRequestException or SocketException or IOException or TimeoutException => CategoriaDaFalhaDoCanal.Rede,
        // Tipo desconhecido: a causa interna decide.
        _ => erro.InnerException switch
        {
            SocketException or IOException or HttpRequestException => CategoriaDaFalhaDoCanal.Rede,
            _ => CategoriaDaFalhaDoCanal.Protocolo,
        },
    };

    /// <summary>
    /// O texto que sai: tipo e mensagem de até três níveis de exceção, passados pela mesma higiene
    /// do resto do canal.
    /// </summary>
    internal static string Descrever(Exception erro)
    {
        var partes = new List<string>();
        for (Exception? atual = erro; atual != null && partes.Count < 3; atual = atual.InnerException)
            partes.Add($"{atual.GetType().Name}: {atual.Message}");
        return Sanitizar(string.Join(" ← ", partes));
    }

    /// <summary>
    /// O JWT e os segredos que o canal carrega, retirados do texto antes de ele ir ao diário e ao
    /// painel. O valor é procurado pela chave que o acompanha; o texto é cortado em 400 caracteres.
    /// </summary>
    internal static string Sanitizar(string texto)
    {
        string saida = Jwt().Replace(texto, "[jwt]");
        saida = ParametroSecreto().Replace(saida, m => m.Groups[1].Value + "=[oculto]");
        saida = Portador().Replace(saida, "Bearer [oculto]");
        saida = CampoSecreto().Replace(saida, m => m.Groups[1].Value + "[oculto]\"");
        return saida.Length <= 400 ? saida : saida[..400] + "…";
    }

    [GeneratedRegex(@"eyJ[A-Za-z0-9_\-]+\.[A-Za-z0-9_\-]+\.[A-Za-z0-9_\-]*")]
    private static partial Regex Jwt();

    [GeneratedRegex(@"\b(apikey|access_token|refresh_token|token|key)=[^&\s""']+", RegexOptions.IgnoreCase)]
    private static partial Regex ParametroSecreto();

    [GeneratedRegex(@"Bearer\s+\S+", RegexOptions.IgnoreCase)]
    private static partial Regex Portador();

    [GeneratedRegex("(\\\"(?:access_token|refresh_token|apikey|authorization)\\\"\\s*:\\s*\\\")[^\\\"]*\\\"", RegexOptions.IgnoreCase)]
    private static partial Regex CampoSecreto();

    /// <summary>
    /// O silêncio do canal detectado pelo vigia. É <see cref="TimeoutException"/>, mas
    /// <see cref="Classificar"/> o trata como <c>Silencio</c>, não como <c>Rede</c>.
    /// </summary>
    internal sealed class SilencioDoCanalException : TimeoutException
    {
        public SilencioDoCanalException(string mensagem) : base(mensagem) { }
    }
}

/// <summary>
/// O diário do canal: a mesma falha repetida é registrada na 1ª, 2ª, 4ª, 8ª… vez seguida, e a
/// contagem de repetições sai quando a falha muda ou a conexão volta.
/// </summary>
internal sealed partial class RegistroDeFalhasDoCanal
{
    private string? _assinatura;
    private int _repeticoes;

    internal IReadOnlyList<string> Falhou(CategoriaDaFalhaDoCanal categoria, string descricao, int tentativa, TimeSpan espera)
    {
        var saida = new List<string>(2);
        string assinatura = categoria + "|" + Numeros().Replace(descricao, "#");
        if (assinatura != _assinatura)
        {
            if (_repeticoes > 1) saida.Add($"Relay: a falha anterior repetiu-se {_repeticoes} vezes seguidas.");
            _assinatura = assinatura;
            _repeticoes = 0;
        }
        _repeticoes++;
        // Só nas potências de dois: 1, 2, 4, 8…
        if ((_repeticoes & (_repeticoes - 1)) == 0)
            saida.Add($"Relay caiu [{CategoriaNoDiario(categoria)}] ({descricao})"
                    + (_repeticoes > 1 ? $" · {_repeticoes}ª vez seguida" : "")
                    + $" · tentativa nº {tentativa} daqui a {(int)Math.Round(espera.TotalSeconds)} s.");
        return saida;
    }

    /// <summary>O aviso de retorno — e zera.</summary>
    internal string? Zerar()
    {
        string? repetida = _repeticoes > 1 ? $"Relay: a falha anterior repetiu-se {_repeticoes} vezes antes de a conexão voltar." : null;
        _assinatura = null;
        _repeticoes = 0;
        return repetida;
    }

    internal static string CategoriaNoDiario(CategoriaDaFalhaDoCanal c) => c switch
    {
        CategoriaDaFalhaDoCanal.Token => "token",
        CategoriaDaFalhaDoCanal.Rede => "rede",
        CategoriaDaFalhaDoCanal.Silencio => "silêncio/troca de rede",
        _ => "protocolo",
    };

    /// <summary>O número sai da assinatura: descrições que só diferem nos números são a mesma queda.</summary>
    [GeneratedRegex(@"\d+")]
    private static partial Regex Numeros();
}
