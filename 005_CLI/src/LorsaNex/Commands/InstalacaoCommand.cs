/*
 * Handles the `instalacao` subcommands. The subcommand is args[1], and the only option accepted
 * after it is `--destino <pasta>`. `verificar` plans the migration for the current user and prints
 * the plan without applying it. `migrar` refuses to run unless this executable sits in the
 * per-machine install folder. When it does, it plans, prints and applies the migration, then lists
 * each failure on stderr.
 */
using LorsaNex.Instalacao;

namespace LorsaNex.Commands;

/// <summary>
/// `LorsaNex instalacao verificar` e `migrar` — a migração da instalação da
/// v1.0.1 (por usuário) para a por máquina (v1.0.2).
/// </summary>
internal static class InstalacaoCommand
{
    internal static int Run(string[] args)
    {
        if (args.Length < 2) return Uso();

        string? destino = null;
        // Options start at index 2. `--destino` consumes the next argument through ++i, and a
        // repeated `--destino` keeps the last value. A trailing `--destino` with no value is
        // reported as an unknown option, e.g. ["instalacao","verificar","--destino"].
        for (var i = 2; i < args.Length; i++)
        {
            if (args[i] == "--destino" && i + 1 < args.Length) destino = args[++i];
            else return Uso($"Opção desconhecida: {args[i]}");
        }

        // Options are parsed before dispatch, so a bad option is reported even when the subcommand
        // is unknown. A `migrar` that has a destination fails the `when` guard and falls to the
        // rejecting case.
        switch (args[1])
        {
            case "verificar": return Verificar(destino);
            case "migrar" when destino is null: return Migrar();
            case "migrar":
                return Uso("`migrar` não aceita --destino: só migra para a instalação de onde está rodando.");
            default: return Uso($"Subcomando desconhecido de `instalacao`: {args[1]}");
        }
    }

    private static int Uso(string? erro = null)
    {
        if (erro is not null)
        {
            Console.Error.WriteLine(erro);
            Console.Error.WriteLine();
        }

        Console.Error.WriteLine("Uso:");
        Console.Error.WriteLine("  LorsaNex instalacao verificar [--destino <pasta>]   Mostra o que a migração faria. Não muda nada.");
        Console.Error.WriteLine("  LorsaNex instalacao migrar                          Migra ESTE usuário (só de C:\\Program Files\\Valvotra).");
        return ExitCodes.UsageError;
    }

    private static int Verificar(string? destino)
    {
        // The optional destination goes straight to ParaEsteUsuario. Verificar always returns
        // Success.
        var migracao = MigracaoNoWindows.ParaEsteUsuario(destino);
        var plano = migracao.Planejar();
        Console.WriteLine(MigracaoDaInstalacao.Descrever(
            plano, true, "Valvotra — VERIFICAÇÃO da migração para a instalação por máquina (nada foi alterado)"));
        return ExitCodes.Success;
    }

    private static int Migrar()
    {
        // Fora da pasta da instalação por máquina a migração não roda.
        if (!MigracaoNoWindows.RodandoDaInstalacaoPorMaquina())
        {
            Console.Error.WriteLine($"Recusado: este executável está em {AppContext.BaseDirectory}.");
            Console.Error.WriteLine($@"A migração só roda de dentro de {MigracaoNoWindows.PastaDaInstalacaoPorMaquina()}.");
            return ExitCodes.UsageError;
        }

        var migracao = MigracaoNoWindows.ParaEsteUsuario(null);
        var plano = migracao.Planejar();
        Console.WriteLine(MigracaoDaInstalacao.Descrever(plano, false, "Valvotra — migração para a instalação por máquina"));

        // Applies the same plan that was just printed, so the output shows the planned steps even
        // when applying them fails. The Registro line appears only when it is non-null.
        var resultado = migracao.Aplicar(plano);
        if (resultado.Registro is not null) Console.WriteLine($"Registro: {resultado.Registro}");
        foreach (var falha in resultado.Falhas) Console.Error.WriteLine($"FALHA: {falha}");

        // Returns the literal 2 when any failure was recorded, and Success otherwise.
        return resultado.Falhas.Count == 0 ? ExitCodes.Success : 2;
    }
}
