using System.Security.Principal;
using LorsaNex;
using LorsaNex.Conta;
using LorsaNex.Instalacao;
using Valvotra.App.Visual;
using Valvotra.Core.Atualizacao;
using Valvotra.Core.AssistenteDePastas;
using Valvotra.Core.Tutorial;

namespace Valvotra.App;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // Pedido para subir o agente desacoplado da janela.
        if (args.Length > 0 && args[0] == "--iniciar-agente")
            return new IndexService(null, null).StartAgentDetached() ? 0 : 1;

        if (args.Length > 0 && args[0] == "--migrar-instalacao")
        {
            MigrarEsteUsuario();
            return 0;
        }

        // Janela elevada com token dividido: tenta reabrir sem elevação.
        if (SemElevacao.ElevadoComTokenDividido())
        {
            var reaberta = SemElevacao.Reabrir(args, false, out var motivoDaElevacao);
            DiarioDaJanela.Escrever("JANELA aberta elevada: " + motivoDaElevacao);
            if (reaberta)
                return 0;
        }

#if NETFRAMEWORK
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
#else
        ApplicationConfiguration.Initialize();
#endif

        // Janela aberta durante uma instalação em andamento: avisa e sai.
        if (SinalDoInstalador.Ativo(AppContext.BaseDirectory, DateTime.UtcNow, out var motivoDoFechamento))
        {
            MessageBox.Show(
                SinalDoInstalador.Frase(motivoDoFechamento),
                "Valvotra",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return 0;
        }

        // COLETA primeiro, RESPOSTA depois: levanta os sinais de dado anterior
        // contra as duas partidas ANTES de qualquer marca ser semeada — senão
        // a marca do assistente recém-criada aparecia na coleta e uma
        // instalação zerada parecia ter dado anterior.
        var pastaDeExecucao = MarcaDoTutorialNoDisco.PastaPadrao();
        var marcaDoTutorial = new MarcaDoTutorialNoDisco(pastaDeExecucao, "tutorial.txt");
        var marcaDoAssistente = MarcaDoAssistente.NoDisco(pastaDeExecucao);
        var sinaisDeDadoAnterior = new Lazy<SinaisDeDadoAnterior>(marcaDoTutorial.ColetarSinais);
        var decisaoDoAssistente = marcaDoAssistente.DecidirNaPartida(sinaisDeDadoAnterior);
        var decisaoDoTutorial = marcaDoTutorial.DecidirNaPartida(sinaisDeDadoAnterior);
        DiarioDaJanela.Escrever(
            $"═══ JANELA INICIADA pid={Environment.ProcessId} · {MarcaDaEntrega.Minha.LinhaDePartida} ═══");
        DiarioDaJanela.Escrever(decisaoDoTutorial.ParaDiario());
        DiarioDaJanela.Escrever(decisaoDoAssistente.ParaDiario("ASSISTENTE DE PASTAS"));

        // Sem sessão gravada aparece a tela de conta antes da janela principal.
        var servicoDeConta = new ServicoDeConta(null, null, null, null);
        var temSessao = servicoDeConta.TemSessaoGravada;

        try
        {
            using var identidade = WindowsIdentity.GetCurrent();
            var elevado = new WindowsPrincipal(identidade).IsInRole(WindowsBuiltInRole.Administrator);
            var armazenamento = new ArmazenamentoDPAPI((string?)null);
            DiarioDaJanela.Escrever(
                $"SESSÃO na abertura: {(temSessao ? "presente" : "AUSENTE → tela de entrada")} · arquivo={armazenamento.DiagnosticarLeitura()} · usuário={identidade.Name} · elevado={elevado} · dados={armazenamento.Caminho} · exe={Environment.ProcessPath}");
        }
        catch (Exception ex)
        {
            DiarioDaJanela.Escrever("SESSÃO na abertura: diagnóstico falhou (" + ex.GetType().Name + ")");
        }

        if (temSessao)
        {
            var avaliacao = servicoDeConta.AvaliarPasse();
            DiarioDaJanela.Escrever(
                $"ACESSO OFFLINE na abertura: conta local presente · catálogos de outros aparelhos: {avaliacao.Situacao}" +
                (avaliacao.Valido ? " · " + RegraDoPasseOffline.Restante(avaliacao.RestanteS) : ""));
        }

        if (!temSessao)
        {
            using var telaDeConta = new FormConta(servicoDeConta);
            if (telaDeConta.ShowDialog() != DialogResult.OK)
                return 0;
        }

        // O instalador pode desligar o app do usuário — fecha aberto.
        var vigiaDoInstalador = new System.Windows.Forms.Timer { Interval = 2000 };
        try
        {
            vigiaDoInstalador.Tick += delegate
            {
                if (!SinalDoInstalador.Ativo(AppContext.BaseDirectory, DateTime.UtcNow, out var motivo))
                    return;
                vigiaDoInstalador.Stop();
                DiarioDaJanela.Escrever("JANELA — fechando: o instalador pediu (" + (motivo == "" ? "sem motivo" : motivo) + ")");
                Application.Exit();
            };
            vigiaDoInstalador.Start();
            Application.Run(new MainForm(
                servicoDeConta,
                (marcaDoTutorial, decisaoDoTutorial.Estado),
                new MarcaNaPartida(marcaDoAssistente, decisaoDoAssistente.Estado, pastaDeExecucao)));
            return 0;
        }
        finally
        {
            vigiaDoInstalador.Dispose();
        }
    }

    /// <summary>
    /// Com --migrar-instalacao: migra este usuário para a instalação por
    /// máquina, quando a janela roda dela, e registra o resultado no diário.
    /// </summary>
    private static void MigrarEsteUsuario()
    {
        try
        {
            if (!MigracaoNoWindows.RodandoDaInstalacaoPorMaquina())
                return;

            var migracao = MigracaoNoWindows.ParaEsteUsuario(null);
            var plano = migracao.Planejar();
            if (plano.NadaAFazer)
                return;

            var resultado = migracao.Aplicar(plano);
            DiarioDaJanela.Escrever(
                $"MIGRAÇÃO para a instalação por máquina: {plano.Acoes.Count} mudança(s), {resultado.Falhas.Count} falha(s) · registro {resultado.Registro ?? "não gravado"}" +
                (resultado.Falhas.Count > 0 ? " · " + string.Join(" | ", resultado.Falhas) : ""));
        }
        catch (Exception ex)
        {
            DiarioDaJanela.Escrever("MIGRAÇÃO para a instalação por máquina falhou: " + ex.GetType().Name + ": " + ex.Message);
        }
    }
}
