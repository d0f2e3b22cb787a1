using System.Text;
using LorsaNex.E2EE;
using SIPSorcery.Net;

namespace LorsaNex.Par;

/// <summary>
/// A metade do orquestrador que guarda cada negociação: a conexão e o transporte de um sid,
/// os candidatos que chegam antes da descrição remota, a sessão de negociação (efêmero) e o
/// quadro de controle que chega pelo canal combinado.
/// </summary>
internal sealed partial class OrquestradorDoPar
{
    /// <summary>Um quadro do canal de controle: ping v1 ganha pong; o v2 vai para <see cref="AoControleV2"/>.</summary>
    private void AoChegarControle(PeerTransport t, byte[] dados)
    {
        if (FormatoDeControle.Ler(dados, out var quadro) != ErroDeQuadroDeControle.Nenhum
            || !Guid.TryParse(t.Sid, out var sid) || quadro.Sid != sid)
        {
            _registrar?.Invoke("Par — quadro de controle descartado sid=" + t.Sid);
            return;
        }
        var nonce = dados.AsSpan(quadro.NonceInicio, quadro.NonceTamanho).ToArray();
        var cifrado = dados.AsSpan(quadro.CifradoInicio, quadro.CifradoTamanho).ToArray();
        if (Abrir(DadoAutenticadoDoParV2.Controle(t.Par, _eu, t.Sid, (byte)quadro.Tipo)) is { } corpoV2)
        {
            AoControleV2?.Invoke(t, quadro.Tipo, corpoV2);
            return;
        }
        if (Abrir(DadoAutenticadoDoPar.Controle(t.Par, _eu, t.Sid, (byte)quadro.Tipo)) is null)
        {
            _registrar?.Invoke("Par — controle não abriu sid=" + t.Sid);
            return;
        }
        if (quadro.Tipo == TipoDeControle.Ping) ResponderPong(t);
        else _registrar?.Invoke("Par — controle " + quadro.Tipo + " recebido sid=" + t.Sid);

        byte[]? Abrir(byte[] aad)
        {
            try { return _selo.AbrirControle(nonce, cifrado, aad, t.Par, t.Sid); }
            catch (Exception ex) when (ex is ErroDoCofre or ErroDoSeloDoPar or System.Security.Cryptography.CryptographicException) { return null; }
        }
    }
}

/// <summary>
/// Uma conexão em negociação com um par: a conexão WebRTC, o transporte por cima dela e o que a
/// negociação ainda segura (candidatos antes da descrição remota, candidatos locais da coleta).
/// </summary>
internal sealed class ParEmNegociacao
{
    private readonly Lock _trava = new();
    private readonly List<RTCIceCandidateInit> _remotosGuardados = [];
    private readonly List<RTCIceCandidate> _locais = [];
    private bool _descricaoRemotaAplicada;
    private bool _ligado;

    internal ParEmNegociacao(string sid, string par, RTCPeerConnection conexao)
    {
        Sid = sid;
        Par = IdDoFio.Canonico(par);
        Conexao = conexao;
        Transporte = new PeerTransport(conexao, par, sid, null);
    }

    internal string Sid { get; }
    internal string Par { get; }
    internal RTCPeerConnection Conexao { get; }
    internal PeerTransport Transporte { get; }

    /// <summary>Descartada pela arbitragem ou pelo encerramento do par: não é mais publicada.</summary>
    internal volatile bool Descartada;

    /// <summary>Esta negociação abriu as chaves de sessão do sid no selo.</summary>
    internal bool ChavesRegistradas { get; set; }

    /// <summary>Termina quando a coleta dos candidatos locais acaba.</summary>
    internal TaskCompletionSource<bool> Coleta { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>Termina com o transporte quando os canais e a sessão estão prontos.</summary>
    internal TaskCompletionSource<PeerTransport> Pronto { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

    internal IReadOnlyList<RTCIceCandidate> Locais()
    {
        lock (_trava) return [.. _locais];
    }

    internal void GuardarLocal(RTCIceCandidate candidato)
    {
        lock (_trava) _locais.Add(candidato);
    }

    /// <summary>Um candidato remoto: aplicado já se a descrição remota existe, senão guardado na ordem.</summary>
    internal void AcrescentarCandidato(RTCIceCandidateInit candidato)
    {
        lock (_trava)
        {
            if (!_descricaoRemotaAplicada)
            {
                _remotosGuardados.Add(candidato);
                return;
            }
        }
        Conexao.addIceCandidate(candidato);
    }

    /// <summary>A descrição remota foi aplicada: os candidatos guardados entram, na ordem de chegada.</summary>
    internal void AplicarCandidatosGuardados()
    {
        RTCIceCandidateInit[] guardados;
        lock (_trava)
        {
            _descricaoRemotaAplicada = true;
            guardados = [.. _remotosGuardados];
            _remotosGuardados.Clear();
        }
        foreach (var candidato in guardados) Conexao.addIceCandidate(candidato);
    }

    internal string EstadoDoCanal(CanalDoPar canal) => Transporte.EstadoDoCanal(canal);

    /// <summary>A primeira passagem por 'connected' devolve true; as seguintes, false.</summary>
    internal bool MarcarLigado()
    {
        lock (_trava)
        {
            if (_ligado) return false;
            _ligado = true;
            return true;
        }
    }

    internal bool Conectada() => Conexao.connectionState == RTCPeerConnectionState.connected;

    /// <summary>A negociação acabou com a conexão ligada: não há mais candidatos a esperar.</summary>
    internal void Concluir()
    {
        lock (_trava) _remotosGuardados.Clear();
        Coleta.TrySetResult(true);
    }

    /// <summary>Desiste da conexão: fecha o transporte e quem espera a prontidão fica sem ela.</summary>
    internal void Desistir()
    {
        Descartada = true;
        Coleta.TrySetResult(false);
        Pronto.TrySetCanceled();
        Transporte.FecharDeVerdade();
    }
}

/// <summary>A sessão de negociação de um sid: o efêmero deste lado e a efêmera pública do outro.</summary>
internal sealed class SessaoDeNegociacao(string sid, string par, bool ofereci, DateTimeOffset desde)
{
    private readonly Lock _trava = new();

    internal string Sid { get; } = sid;
    internal string Par { get; } = par;
    internal bool Ofereci { get; } = ofereci;
    internal DateTimeOffset Desde { get; } = desde;
    internal Efemero Efemero { get; } = new();
    internal byte[]? PublicaDele { get; private set; }

    /// <summary>Guarda a efêmera pública do outro lado: só x963 de 65 bytes, e uma só por sessão.</summary>
    internal bool RegistrarPublicaDele(byte[] publica)
    {
        if (publica.Length != 65 || publica[0] != 0x04) return false;
        lock (_trava)
        {
            if (PublicaDele is null)
            {
                PublicaDele = [.. publica];
                return true;
            }
            return PublicaDele.AsSpan().SequenceEqual(publica);
        }
    }
}

/// <summary>As sessões de negociação em curso, por sid; uma sessão vale pelo prazo total da negociação.</summary>
internal sealed class RegistroDeNegociacoes
{
    private readonly Lock _trava = new();
    private readonly Dictionary<string, SessaoDeNegociacao> _sessoes = new(StringComparer.Ordinal);

    internal SessaoDeNegociacao Abrir(string sid, string par, bool ofereci, DateTimeOffset agora)
    {
        lock (_trava)
        {
            Varrer(agora);
            if (_sessoes.Remove(sid, out var antiga)) antiga.Efemero.Dispose();
            var sessao = new SessaoDeNegociacao(sid, par, ofereci, agora);
            _sessoes[sid] = sessao;
            return sessao;
        }
    }

    internal SessaoDeNegociacao? Achar(string sid, DateTimeOffset agora)
    {
        lock (_trava)
        {
            Varrer(agora);
            return _sessoes.GetValueOrDefault(sid);
        }
    }

    internal void Fechar(string sid)
    {
        lock (_trava)
            if (_sessoes.Remove(sid, out var sessao)) sessao.Efemero.Dispose();
    }

    private void Varrer(DateTimeOffset agora)
    {
        foreach (var (sid, sessao) in _sessoes.ToArray())
            if (agora - sessao.Desde > PrazosDaNegociacao.Total && _sessoes.Remove(sid))
                sessao.Efemero.Dispose();
    }
}
