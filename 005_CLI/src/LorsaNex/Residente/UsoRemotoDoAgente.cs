using LorsaNex.Conta;
using LorsaNex.Ipc;
using Valvotra.Core.Apresentacao;

namespace LorsaNex.Residente;

/// <summary>
/// A assinatura e o uso remoto do processo do agente — a pergunta do
/// acesso remoto e a varredura dos pares do plano. Mora no Shell porque
/// é um assunto do shell: ela liga a cadeia da conta (a credencial, a
/// assinatura Supabase, a identidade do aparelho) ao diário e à sala.
/// </summary>
internal sealed class UsoRemotoDoAgente
{
    /// <summary>
    /// Upper bound on how long Tratar blocks the window's request while waiting for the server.
    /// </summary>
    private static readonly TimeSpan EsperaDaJanela = TimeSpan.FromSeconds(10);

    internal ControleDoUsoRemoto Controle { get; }
    internal PortariaDoPlano Pares { get; }

    private UsoRemotoDoAgente(ControleDoUsoRemoto controle, PortariaDoPlano pares)
    {
        Controle = controle;
        Pares = pares;
    }

    internal static UsoRemotoDoAgente Criar(
        Func<CancellationToken, Task<CredencialDaConta?>> credencial,
        IdentidadeDoAparelho identidade,
        Action<string> diario,
        AssinaturaSupabase? servidor = null)
    {
        // O gerente da conta sobe este mesmo pedido por dever o seu —
        // do mesmo modo, o mesmo lar, que usa para despachar. Cada
        // processo guarda o do seu: o do gerente não é alcançável aqui.
        var assinatura = servidor ?? new AssinaturaSupabase(
            Environment.GetEnvironmentVariable("VALVOTRA_SERVIDOR") ?? "https://projeto.supabase.example", "<SUPABASE_PUBLISHABLE_KEY>");
        // Each question fetches the credential afresh. It fails with NaoEntrou, before any server
        // call, when there is no coherent session or no device identity for that account.
        var controle = new ControleDoUsoRemoto(async ct =>
            {
                var conta = await credencial(ct).ConfigureAwait(false)
                    ?? throw new ErroDaPerguntaDoUsoRemoto(
                        FalhaDaPerguntaDoUsoRemoto.NaoEntrou, "sem sessão coerente");
                var identidadeDoAparelho = identidade.LerParaUsuario(conta.UserId)
                    ?? throw new ErroDaPerguntaDoUsoRemoto(
                        FalhaDaPerguntaDoUsoRemoto.NaoEntrou, "sem identidade nesta conta");
                return await assinatura.PerguntarUsoRemotoAsync(
                    conta.AccessToken, identidadeDoAparelho, DateTimeOffset.UtcNow, ct)
                    .ConfigureAwait(false);
            },
            diario: diario);

        var pares = new PortariaDoPlano(
            async ct =>
            {
                var conta = await credencial(ct).ConfigureAwait(false)
                    ?? throw new ErroDaPerguntaDoUsoRemoto(
                        FalhaDaPerguntaDoUsoRemoto.NaoEntrou, "sem sessão coerente");
                try
                {
                    return await assinatura.MeusAparelhosNoPlanoAsync(conta.AccessToken, ct)
                        .ConfigureAwait(false);
                }
                catch (ErroDaAssinatura erro)
                {
                    // Server errors are mapped to the remote-use failure kind, so the plan gate
                    // sees the same error type as the controller.
                    throw new ErroDaPerguntaDoUsoRemoto(
                        AssinaturaSupabase.ParaFalhaDoUsoRemoto(erro.Falha), erro.Message);
                }
            },
            diario: diario);

        // A permitted answer starts a background re-read of the plan's peers, tagged with its
        // reason.
        controle.RespondeuPermitido += () => pares.LerEmSegundoPlano("pergunta-permitida");
        return new UsoRemotoDoAgente(controle, pares);
    }

    internal AgentUsoRemotoPayload NoEstado() => AgentUsoRemotoPayload.De(
        Controle.Atual, Controle.PerguntadoEm, Controle.VoltasDoAcesso,
        Pares.ForaDoPlanoNaTela());

    /// <summary>
    /// A janela acaba de abrir: pergunta de novo ao servidor pelo uso
    /// remoto e devolve o estado. Espera, no máximo,
    /// <see cref="EsperaDaJanela"/> pelo servidor — passado o prazo, a
    /// janela mostra o que valia.
    /// </summary>
    internal AgentResponse Tratar(AgentRequest pedido)
    {
        var decisaoDoGate = Controle.Atual;
        if (!string.IsNullOrWhiteSpace(pedido.Gatilho))
        {
            // The trigger is capped at 40 characters for the reason label; a shorter one is used
            // whole.
            var motivo = pedido.Gatilho.Length <= 40 ? pedido.Gatilho : pedido.Gatilho[..40];
            try
            {
                var perguntar = Controle.PerguntarAsync("janela:" + motivo, CancellationToken.None);
                // On timeout the question keeps running (no cancellation is passed), and the
                // response uses the state read before it. A faulted question surfaces as
                // AggregateException and is likewise ignored.
                if (perguntar.Wait(EsperaDaJanela))
                    decisaoDoGate = perguntar.Result;
            }
            catch (AggregateException)
            {
                // A janela segue com o estado que valia ao abrir.
            }
        }

        var usoRemoto = AgentUsoRemotoPayload.De(
            decisaoDoGate, Controle.PerguntadoEm, Controle.VoltasDoAcesso,
            Pares.ForaDoPlanoNaTela());

        return new AgentResponse(
            true, null, null, null, null, null, null, null, null, null,
            null, null, null, null, null, null, null, null, null, null,
            null, null, null, null,
            UsoRemoto: usoRemoto);
    }
}
