using System.Collections.Concurrent;
using System.Drawing;
using System.Threading.Tasks;
using LorsaNex.Ipc;
using LorsaNex.Par;
using Valvotra.Core.Visual;

namespace Valvotra.App.Visual;

/// <summary>
/// Liga o coordenador à janela: o download roda no executor, a entrega da imagem
/// no dono da interface. O coordenador concentra a regra.
/// </summary>
internal sealed partial class MiniaturasRemotasDaJanela : System.IDisposable
{
    private readonly System.Windows.Forms.Control _janela;
    private readonly System.Func<AgentClient> _cliente;
    /// <summary>
    /// Maps each key to the transferId of its last decoded image, so the "interface-atualizada"
    /// line carries the same tid. The entry is removed on delivery.
    /// </summary>
    private readonly ConcurrentDictionary<ChaveDeMiniaturaRemota, string> _entregues = new();
    private readonly CoordenadorDeMiniaturasRemotas<Image> _coordenador;
    private readonly System.Action<string>? _diario;
    /// <summary>
    /// Cleared by Dispose and read from any thread. Once it is false, NaJanela posts nothing to the
    /// window.
    /// </summary>
    private volatile bool _vivo = true;
    /// <summary>Quem faz a próxima operação de teto; volta a "visibilidade" a cada uso.</summary>
    private volatile string _proximoResponsavel = "visibilidade";

    internal System.Action<ChaveDeMiniaturaRemota>? AoChegar { get; set; } = null;

    internal MiniaturasRemotasDaJanela(
        System.Windows.Forms.Control janela, System.Func<AgentClient> cliente,
        System.Func<bool> mostrar, System.Action<string>? diario = null)
    {
        _janela = janela;
        _cliente = cliente;
        _diario = diario;

        // The byte ceiling scales with the memory the GC reports as available to the process.
        var cache = new CacheDeMiniaturasRemotas<Image>(
            tetoDeBytes: CacheDeMiniaturasRemotas<Image>.TetoPara(System.GC.GetGCMemoryInfo().TotalAvailableMemoryBytes),
            // A conta sobre o tamanho REAL da imagem decodificada.
            custo: imagem => CacheDeMiniaturasRemotas<Image>.CustoDecodificado(imagem.Width, imagem.Height),
            descartar: imagem => imagem.Dispose());

        _coordenador = new CoordenadorDeMiniaturasRemotas<Image>(
            cache: cache,
            buscar: Buscar,
            cancelarRemoto: transferId => Task.Run(() => _cliente().CancelarMiniaturaRemota(transferId)),
            // O coordenador roda em qualquer thread: a entrega e o acompanhamento voltam ao
            // dono da interface, que é o único a mexer na tela.
            aoChegar: chave => NaJanela(() =>
            {
                AoChegar?.Invoke(chave);
                if (_entregues.TryRemove(chave, out var tidEntregue))
                    Diag(tidEntregue, "interface-atualizada");
            }),
            mostrar: mostrar,
            diagnostico: diario,
            // Protege o que a busca ATUAL trouxe.
            retencao: new RetencaoDaPesquisa(25165824L),
            decodificar: bytes => Decodificar(bytes));
    }

    internal void AplicarPreferencia(bool ligada) => _coordenador.AplicarPreferencia(ligada);

    internal long TetoDeBytes => _coordenador.Cache.TetoDeBytes;

    internal Image? Obter(ChaveDeMiniaturaRemota chave) => _coordenador.Obter(chave);

    /// <summary>
    /// A miniatura está aqui — no cache do executor ou na retenção da busca atual.
    /// </summary>
    internal bool JaGuardada(ChaveDeMiniaturaRemota chave)
        => _coordenador.Cache.Contem(chave) || (_coordenador.Retencao?.Contem(chave) ?? false);

    internal void Interessar(ChaveDeMiniaturaRemota chave) => _coordenador.Interessar(chave);

    internal void ManterSomente(System.Collections.Generic.IEnumerable<ChaveDeMiniaturaRemota> visiveis)
    {
        // O responsável é consumido aqui: cada operação seguinte volta à Visibilidade.
        var proximo = System.Threading.Interlocked.Exchange(ref _proximoResponsavel, "visibilidade");
        _coordenador.ManterSomente(visiveis, proximo);
    }

    /// <summary>
    /// Starts a new query with no keys.
    /// </summary>
    internal void NovaPesquisa() => _coordenador.NovaConsulta(System.Array.Empty<ChaveDeMiniaturaRemota>());

    internal MetricasDeMiniaturasRemotas Metricas() => _coordenador.Metricas();

    internal void AtualizarSuportadas(System.Collections.Generic.IReadOnlyDictionary<string, bool>? suportadas)
    {
        // Null means support is unknown, so no device is cleared.
        if (suportadas is null) return;
        // A regra mora no core e é reusada intacta.
        foreach (var apelido in RegraDeLimpezaDasMiniaturas.DesligaramMiniaturas(
                     _coordenador.AparelhosConhecidos(), suportadas))
            _coordenador.LimparAparelho(apelido, "atualizar-suportadas");
    }

    internal void ManterSomenteAparelhosDaConta(System.Collections.Generic.IEnumerable<System.Guid> daConta)
    {
        // A miniatura de um aparelho que não é mais da conta não pode continuar aqui.
        foreach (var apelido in RegraDeLimpezaDasMiniaturas.ForaDaConta(
                     _coordenador.AparelhosConhecidos(), daConta))
            _coordenador.LimparAparelho(apelido, "fora-da-conta");
    }

    internal void Limpar() => _coordenador.Limpar();

    private System.Threading.Tasks.Task<ResultadoDeMiniaturaRemota<Image>> Buscar(
        ChaveDeMiniaturaRemota chave, string transferId,
        System.Threading.CancellationToken token)
    {
        return Task.Run(() =>
        {
            // A request cancelled before it starts never reaches the agent.
            token.ThrowIfCancellationRequested();
            var inicio = System.Diagnostics.Stopwatch.GetTimestamp();
            // A assinatura ancora esta miniatura na sessão certa.
            var resposta = _cliente().MiniaturaRemota(
                chave.ValvotraId, chave.RowKey,
                chave.Assinatura.Length == 0 ? null : chave.Assinatura, transferId);
            // Any state other than "recebida", or "recebida" without a JPEG, counts as failure.
            if (resposta.Estado != "recebida" || resposta.JpegBase64 is null)
            {
                // A recusa do outro lado (cota, demais em voo) vem neste campo.
                var motivoErro = resposta.Estado == "cancelada" ? "cancelada" : (resposta.Motivo ?? resposta.Estado);
                Diag(transferId, resposta.Estado == "cancelada" ? "cancelado" : "erro", motivoErro, ms: Ms(inicio));
                return new ResultadoDeMiniaturaRemota<Image>(null, motivoErro, 0);
            }

            byte[] jpeg;
            try { jpeg = System.Convert.FromBase64String(resposta.JpegBase64); }
            catch (System.FormatException)
            {
                // A exceção em si não entra no diagnóstico: mensagem do .NET varia por cultura.
                Diag(transferId, "erro", "base64", ms: Ms(inicio));
                return new ResultadoDeMiniaturaRemota<Image>(null, "base64", 0);
            }

            var imagem = Decodificar(jpeg);
            if (imagem is null)
            {
                Diag(transferId, "erro", "decodificacao", bytes: jpeg.LongLength, ms: Ms(inicio));
            }
            else
            {
                Diag(transferId, "imagem-decodificada",
                    largura: imagem.Width, altura: imagem.Height, bytes: jpeg.LongLength, ms: Ms(inicio));
                // Recorded only when decoding succeeds, so the delivery line pairs with the
                // transfer that produced the image.
                _entregues[chave] = transferId;
            }
            // The raw JPEG goes along only with a decoded image. Failures report zero bytes or no
            // bytes.
            return new ResultadoDeMiniaturaRemota<Image>(imagem, imagem is null ? "decodificacao" : null, jpeg.Length,
                imagem is null ? null : jpeg);
        }, token);
    }

    /// <summary>
    /// Drops the action after Dispose, before the handle exists, or once the window is gone.
    /// BeginInvoke queues without waiting, and a close that races the check is swallowed.
    /// </summary>
    private void NaJanela(System.Action acao)
    {
        if (!_vivo) return;
        try
        {
            if (_janela.IsDisposed || !_janela.IsHandleCreated) return;
            if (_janela.InvokeRequired) _janela.BeginInvoke(acao);
            else acao();
        }
        catch (System.Exception ex) when (ex is System.ObjectDisposedException or System.InvalidOperationException) { }
    }

    /// <summary>Tempo calendario em ms (Stopwatch.GetElapsedTime ja converteu o tique do sistema).</summary>
    private static long Ms(long inicio) => (long)System.Diagnostics.Stopwatch.GetElapsedTime(inicio).TotalMilliseconds;

    /// <summary>
    /// Uma linha neutra por etapa. O lado é fixo: esta ponte é do lado que PESQUISA.
    /// <paramref name="motivo"/> é ASCII fechado; nunca a mensagem da exceção.
    /// </summary>
    private void Diag(string tid, string etapa, string? motivo = null,
        int? largura = null, int? altura = null, long? bytes = null, long? ms = null)
    {
        _diario?.Invoke(DiagnosticoDeMiniaturas.Linha("pesquisador", tid, null, etapa, motivo: motivo,
            largura: largura, altura: altura, bytes: bytes, ms: ms));
    }
    public void Dispose()
    {
        // Cleared first, so callbacks fired while the coordinator shuts down post nothing to the
        // window.
        _vivo = false;
        // O que ele guardou até aqui sai em UMA linha do diário.
        System.Diagnostics.Trace.WriteLine(_coordenador.Metricas().LinhaDeDiario());
        _coordenador.Dispose();
    }
}
