// Servidor local do Valvotra: substituto, numa máquina só, do serviço de fora que o produto chama nos
// hosts projeto.supabase.example, projeto.example, servidor.example, projeto-relay.example,
// funcoes.example, updates.example e modelos.exemplo.example (Auth, PostgREST, Realtime, funções,
// cobrança, manifesto de versões, instaladores e modelos visuais). Só escuta em loopback.
//
// Uso: dotnet Servidor.dll [--urls http://127.0.0.1:54321] [--dados <pasta>] [--arquivos <pasta>] [--permitir-teste]
//   --dados     (ou VALVOTRA_SERVIDOR_DADOS): estado.json (contas, sessões, tabelas) e correio.jsonl
//               (os e-mails "enviados", com o código). Padrão: ./servidor-dados.
//   --arquivos  (ou VALVOTRA_SERVIDOR_ARQUIVOS): pasta servida como arquivos estáticos na raiz
//               (manifesto de versões, instaladores, visual/windows/manifesto.json e os modelos).
//   --permitir-teste: liga as rotas /admin/v1 (só de loopback) com que um teste muda o plano e as RPCs.
using System.Net;
using Microsoft.Extensions.FileProviders;

namespace Valvotra.Servidor;

internal static class Programa
{
    internal const string EnderecoPadrao = "http://127.0.0.1:54321";

    internal static async Task<int> Main(string[] args)
    {
        WebApplication app;
        try { app = Construir(args); }
        catch (ArgumentException e)
        {
            Console.Error.WriteLine(e.Message);
            return 2;
        }
        await app.RunAsync();
        return 0;
    }

    private static string? Opcao(string[] args, string nome)
    {
        int i = Array.IndexOf(args, nome);
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }

    internal static WebApplication Construir(string[] args)
    {
        var urls = (Opcao(args, "--urls") ?? EnderecoPadrao).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var portas = new List<int>();
        foreach (var u in urls)
        {
            if (!Uri.TryCreate(u, UriKind.Absolute, out var uri)
                || !(uri.Host == "localhost" || (IPAddress.TryParse(uri.Host.Trim('[', ']'), out var ip) && IPAddress.IsLoopback(ip))))
                throw new ArgumentException($"--urls só aceita endereços de loopback (127.0.0.1, [::1], localhost): {u}");
            portas.Add(uri.Port);
        }
        var dados = Path.GetFullPath(Opcao(args, "--dados") ?? Environment.GetEnvironmentVariable("VALVOTRA_SERVIDOR_DADOS") ?? "servidor-dados");
        var arquivos = Opcao(args, "--arquivos") ?? Environment.GetEnvironmentVariable("VALVOTRA_SERVIDOR_ARQUIVOS");
        bool permitirTeste = args.Contains("--permitir-teste");

        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = [] });
        builder.WebHost.UseUrls(urls);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);

        var estado = new Estado(dados);
        var auth = new Auth(estado);
        var stun = new Stun(portas[0]);
        var cobranca = new Cobranca(estado, auth, stun.Porta);
        var rest = new Rest(estado, auth, cobranca);
        var relay = new Relay(auth);
        builder.Services.AddSingleton(rest);
        builder.Services.AddHostedService(_ => stun);

        var app = builder.Build();
        app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(30) });
        if (!string.IsNullOrEmpty(arquivos))
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new PhysicalFileProvider(Path.GetFullPath(arquivos)),
                ServeUnknownFileTypes = true,
            });

        auth.Mapear(app);
        rest.Mapear(app);
        relay.Mapear(app);
        cobranca.Mapear(app, permitirTeste);

        Console.WriteLine($"Servidor local do Valvotra em {string.Join(", ", urls)}; dados em {dados}" +
                          (string.IsNullOrEmpty(arquivos) ? "" : $"; arquivos de {Path.GetFullPath(arquivos)}") +
                          (permitirTeste ? "; rotas de teste /admin/v1 ligadas" : ""));
        return app;
    }
}
