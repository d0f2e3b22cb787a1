/*
 * Works out and carries out what the per-machine installation changes for a user who already had
 * an installation of their own. Planejar reads the user's Run values, the shortcuts in the Start
 * menu, desktop and Startup folders, the per-user uninstall entry and the default per-user folder,
 * and builds a plan of actions and a list of older installation folders. Aplicar first writes a
 * text record of that plan, and changes nothing unless the write succeeds. It then runs each
 * action in plan order, noting each failure without stopping, and appends a result section to the
 * same record. Descrever renders a plan as that record text, optionally with SHA-256 hashes.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

using Microsoft.Win32;

namespace LorsaNex.Instalacao;

/// <summary>
/// Aplicada is false both when there was nothing to do and when the record could not be written.
/// Registro is the record file's path, or null in those cases.
/// </summary>
internal sealed record ResultadoDaMigracao(bool Aplicada, string? Registro, IReadOnlyList<string> Falhas);
/// <summary>
/// O que a instalação por máquina faz ao USUÁRIO que ganhou uma instalação só
/// dele antes dela.
/// </summary>
internal sealed class MigracaoDaInstalacao
{
    // AppId canônico da instalação POR USUÁRIO (e do seu .iss).
    internal const string AppIdPorUsuario = "{B0316490-8DB3-4539-ACF3-96DFD18CB5CD}";

    /// <summary>
    /// Name of the folder under DadosLocais\Valvotra that holds the records and the shortcuts moved
    /// out of place.
    /// </summary>
    internal const string PastaDoRegistro = "migracao-instalacao";

    private readonly string _pastaDaInstalacao;
    private readonly IRegistroDoUsuario _registro;
    private readonly PastasDoUsuario _pastas;
    /// <summary>
    /// Clock used only to name the record file; defaults to UTC, which matches the 'Z' in that
    /// name.
    /// </summary>
    private readonly Func<DateTime> _agora;

    internal MigracaoDaInstalacao(string pastaDaInstalacao, IRegistroDoUsuario registro, PastasDoUsuario pastas, Func<DateTime>? agora = null)
    {
        // Normalized once, so every later Iguais comparison and the ExecutavelNovo path start from
        // the same form.
        _pastaDaInstalacao = CaminhoDoWindows.Normalizar(pastaDaInstalacao);
        _registro = registro;
        _pastas = pastas;
        _agora = agora ?? (() => DateTime.UtcNow);
    }

    private string ExecutavelNovo => _pastaDaInstalacao + @"\Valvotra.exe";

    /// <summary>
    /// Compares only the executable's containing folder, so an executable in a subfolder of the
    /// installation counts as old.
    /// </summary>
    private bool ApontaParaANova(string executavel) => CaminhoDoWindows.Iguais(CaminhoDoWindows.Pasta(executavel), _pastaDaInstalacao);

    internal PlanoDeMigracao Planejar()
    {
        var acoes = new List<AcaoDeMigracao>();
        var antigas = new List<InstalacaoAntiga>();

        // Ignores empty paths and the new installation folder, and records each folder once. When
        // several sources find the same folder, the first source found is the origin kept.
        void Antiga(string pasta, string origem)
        {
            if (pasta.Length == 0 || CaminhoDoWindows.Iguais(pasta, _pastaDaInstalacao))
            {
                return;
            }
            if (!antigas.Any(existente => CaminhoDoWindows.Iguais(existente.Pasta, pasta)))
            {
                antigas.Add(new InstalacaoAntiga(pasta, origem));
            }
        }

        var valores = _registro.ValoresDoRun();
        // Compared ordinally with the existing value, so any textual difference, even in case or
        // quoting, leads to a rewrite.
        var esperado = InicioAutomatico.LinhaDeComando(ExecutavelNovo);

        // On no match FirstOrDefault gives a default pair whose Key is null, which is what the
        // next line tests.
        var principal = valores.FirstOrDefault(v => string.Equals(v.Key, "Valvotra", StringComparison.OrdinalIgnoreCase));
        bool temPrincipal = principal.Key != null;
        // Run values under any other name whose command line resolves to a Valvotra executable,
        // wherever it lives.
        var duplicados = valores.Where(v => !string.Equals(v.Key, "Valvotra", StringComparison.OrdinalIgnoreCase)
            && InicioAutomatico.ExecutavelDaLinha(v.Value) is { } e && CaminhoDoWindows.EhExecutavelDoValvotra(e)).ToList();

        if (temPrincipal)
        {
            var exe = InicioAutomatico.ExecutavelDaLinha(principal.Value);
            if (exe != null && !ApontaParaANova(exe))
            {
                Antiga(CaminhoDoWindows.Pasta(exe), "início automático");
            }
            // The rewrite depends on the text alone, so it also happens when the value already
            // points into the new folder but is written differently.
            if (!string.Equals(principal.Value, esperado, StringComparison.Ordinal))
            {
                acoes.Add(new AcaoDeMigracao(TipoDeAcao.RegravarInicioAutomatico, principal.Key, principal.Value, esperado));
            }
        }
        else if (duplicados.Count > 0)
        {
            // With no main value but some duplicates, a main value is created. This keeps
            // automatic start on once the duplicates are removed; "(ausente)" is the text the
            // record shows as the old value.
            acoes.Add(new AcaoDeMigracao(TipoDeAcao.RegravarInicioAutomatico, "Valvotra", "(ausente)", esperado));
        }

        foreach (var v in duplicados)
        {
            var exe = InicioAutomatico.ExecutavelDaLinha(v.Value);
            // The filter above kept only lines whose executable could be parsed, so exe is not
            // null here.
            if (!ApontaParaANova(exe))
            {
                Antiga(CaminhoDoWindows.Pasta(exe), $"início automático '{v.Key}'");
            }
            // Every duplicate is removed, even one that already points to the new installation.
            acoes.Add(new AcaoDeMigracao(TipoDeAcao.RemoverInicioDuplicado, v.Key, v.Value, null));
        }

        foreach (var (pasta, rotulo, inicializar) in PastasDeAtalho())
        {
            foreach (var atalho in AtalhosEm(pasta))
            {
                var alvo = AtalhoDoWindows.Alvo(atalho);
                if (alvo == null || !CaminhoDoWindows.EhExecutavelDoValvotra(alvo)) { continue; }
                bool antigo = !ApontaParaANova(alvo);
                if (antigo)
                {
                    Antiga(CaminhoDoWindows.Pasta(alvo), $"atalho ({rotulo})");
                }
                // A Startup shortcut is removed even when it points to the new installation. Start
                // menu and desktop shortcuts are removed only when they point elsewhere; one that
                // points into the new folder stays and is not listed as old.
                if (inicializar || antigo)
                {
                    acoes.Add(new AcaoDeMigracao(TipoDeAcao.RemoverAtalho, atalho, alvo, rotulo));
                }
            }
        }

        var desinstalacaoPorUsuario = _registro.EntradaDeDesinstalacaoPorUsuario();
        if (desinstalacaoPorUsuario != null)
        {
            // A missing InstallLocation becomes "", which Antiga ignores, but the entry is still
            // planned for removal.
            var pasta = desinstalacaoPorUsuario.FirstOrDefault(v => v.Key == "InstallLocation").Value ?? "";
            Antiga(pasta, "desinstalação por usuário");
            // Alvo is the key name, and Antes holds all of the key's values joined as "name=value;
            // ..." so the record keeps what was deleted.
            acoes.Add(new AcaoDeMigracao(TipoDeAcao.RemoverEntradaDeDesinstalacao, AppIdPorUsuario + "_is1", string.Join("; ", desinstalacaoPorUsuario.Select(v => $"{v.Key}={v.Value}")), null));
        }

        var pastaLocal = Path.Combine(_pastas.DadosLocais, "Programs", "Valvotra");
        // The default per-user folder is only listed when Valvotra.exe is there; no action touches
        // it.
        if (File.Exists(Path.Combine(pastaLocal, "Valvotra.exe")))
        {
            Antiga(pastaLocal, "pasta padrão por usuário");
        }

        return new PlanoDeMigracao(_pastaDaInstalacao, acoes, antigas);
    }

    /// <summary>
    /// Only the Startup folder has Inicializar set, which is what makes its shortcuts removable
    /// regardless of their target.
    /// </summary>
    private IEnumerable<(string Pasta, string Rotulo, bool Inicializar)> PastasDeAtalho()
    {
        yield return (_pastas.MenuIniciar, "menu-iniciar", false);
        yield return (_pastas.AreaDeTrabalho, "area-de-trabalho", false);
        yield return (_pastas.Inicializar, "inicializar", true);
    }

    /// <summary>
    /// Returns top-level .lnk files sorted ordinally, so the plan's order of actions stays the same
    /// between runs. A missing or empty folder path gives no shortcuts.
    /// </summary>
    private static IEnumerable<string> AtalhosEm(string pasta)
    {
        if (string.IsNullOrEmpty(pasta) || !Directory.Exists(pasta))
        {
            return [];
        }
        try
        {
            return Directory.GetFiles(pasta, "*.lnk", SearchOption.TopDirectoryOnly).OrderBy(x => x, StringComparer.Ordinal).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Uma pasta que não abre não pode impedir a migração do que pode ser tratado.
            return [];
        }
    }

    /// <summary>
    /// Grava o REGISTRO e SÓ depois altera.
    /// </summary>
    /// <remarks>
    /// Se o registro não pode ser gravado, nada muda: o usuário fica como estava.
    /// </remarks>
    internal ResultadoDaMigracao Aplicar(PlanoDeMigracao plano)
    {
        // Nothing is written and Aplicada is false.
        if (plano.NadaAFazer)
        {
            return new ResultadoDaMigracao(false, null, []);
        }

        var pasta = Path.Combine(_pastas.DadosLocais, "Valvotra", PastaDoRegistro);
        // The timestamp, to the second, names both the record file and the folder for moved
        // shortcuts.
        var nome = _agora().ToString("yyyyMMdd'T'HHmmss'Z'");
        var arquivo = Path.Combine(pasta, nome + ".txt");
        var guardaAtalhos = Path.Combine(pasta, nome + "-atalhos");

        try
        {
            Directory.CreateDirectory(pasta);
            // The record is written without hashes and before any change, so a failure here leaves
            // the user as they were.
            File.WriteAllText(arquivo, Descrever(plano, false, "MIGRAÇÃO PARA A INSTALAÇÃO POR MÁQUINA — " + nome), Encoding.UTF8);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new ResultadoDaMigracao(false, null, [$"registro da migração não gravado ({ex.Message}); nada foi alterado"]);
        }

        var falhas = new List<string>();
        var resultado = new StringBuilder().AppendLine().AppendLine("RESULTADO");
        // Actions run in plan order, so the main Run value is rewritten before duplicates are
        // deleted. Only I/O, access and security exceptions are caught per action; any other
        // exception ends the loop.
        foreach (var a in plano.Acoes)
        {
            try
            {
                switch (a.Tipo)
                {
                    case TipoDeAcao.RegravarInicioAutomatico:
                        // For this action Depois is the expected command line, which the plan
                        // always sets.
                        _registro.GravarNoRun(a.Alvo, a.Depois!);
                        break;
                    case TipoDeAcao.RemoverInicioDuplicado:
                        _registro.ApagarDoRun(a.Alvo);
                        break;
                    case TipoDeAcao.RemoverAtalho:
                        // MOVER, nunca apagar: o registro guarda o alvo e o caminho do atalho.
                        var destino = Path.Combine(guardaAtalhos, a.Depois!);
                        Directory.CreateDirectory(destino);
                        var nomeDoAtalho = Path.GetFileName(a.Alvo);
                        var ondeGuarda = Path.Combine(destino, nomeDoAtalho);
                        // Avoids overwriting a shortcut already moved: if "Valvotra.lnk" exists,
                        // it tries "Valvotra (2).lnk", then "Valvotra (3).lnk", and so on.
                        int n = 2;
                        while (File.Exists(ondeGuarda))
                        {
                            ondeGuarda = Path.Combine(destino, $"{Path.GetFileNameWithoutExtension(a.Alvo)} ({n}).lnk");
                            n++;
                        }
                        File.Move(a.Alvo, ondeGuarda);
                        resultado.AppendLine($"  guardado em {ondeGuarda}");
                        break;
                    case TipoDeAcao.RemoverEntradaDeDesinstalacao:
                        _registro.ApagarEntradaDeDesinstalacaoPorUsuario();
                        break;
                }
                // Reached only when the action did not throw, so each action gets either an ok
                // line or a FALHOU line.
                resultado.AppendLine($"  ok     {a.Tipo} · {a.Alvo}");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                falhas.Add($"{a.Tipo} · {a.Alvo}: {ex.Message}");
                resultado.AppendLine($"  FALHOU {a.Tipo} · {a.Alvo}: {ex.Message}");
            }
        }
        resultado.AppendLine(falhas.Count == 0 ? "concluída" : $"concluída com {falhas.Count} falha(s)");
        try
        {
            // If the result cannot be appended, the changes already made stand; Aplicada stays
            // true and the problem is added to the failures.
            File.AppendAllText(arquivo, resultado.ToString(), Encoding.UTF8);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            falhas.Add($"resultado não anotado: {ex.Message}");
        }
        return new ResultadoDaMigracao(true, arquivo, falhas);
    }

    /// <summary>
    /// For each old folder it reports both Valvotra.exe and LorsaNex.exe, with file version ("?" if
    /// none), size and, when comHash is set, SHA-256, or marks the file as ausente. Then it lists
    /// each action with its before and after values.
    /// </summary>
    internal static string Descrever(PlanoDeMigracao plano, bool comHash, string cabecalho)
    {
        var sb = new StringBuilder();
        sb.AppendLine(cabecalho);
        sb.AppendLine($"  instalação por máquina  {plano.PastaDaInstalacao}");
        sb.AppendLine($"  usuário                 {Environment.UserDomainName}\\{Environment.UserName}");
        sb.AppendLine("  ★ dados, chaves, Livros, índices, modelos e recebidos: NÃO são tocados.");
        sb.AppendLine();
        sb.AppendLine("INSTALAÇÕES ANTIGAS DESTE USUÁRIO (preservadas como recuperação; nada é apagado)");
        if (plano.InstalacoesAntigas.Count == 0)
        {
            sb.AppendLine("  nenhuma encontrada");
        }
        foreach (var antiga in plano.InstalacoesAntigas)
        {
            sb.AppendLine($"  {antiga.Pasta}   (achada por: {antiga.Origem})");
            foreach (var nome in new[] { "Valvotra.exe", "LorsaNex.exe" })
            {
                var arquivo = Path.Combine(antiga.Pasta, nome);
                if (!File.Exists(arquivo))
                {
                    sb.AppendLine($"      {nome}  ausente");
                    continue;
                }
                var versao = FileVersionInfo.GetVersionInfo(arquivo).FileVersion ?? "?";
                var prova = comHash ? "  sha256 " + Sha256(arquivo) : "";
                sb.AppendLine($"      {nome}  versão {versao}  {new FileInfo(arquivo).Length} bytes{prova}");
            }
        }
        sb.AppendLine();
        sb.AppendLine("MUDANÇAS" + (plano.NadaAFazer ? " — nenhuma: tudo já aponta para a instalação por máquina" : ""));
        foreach (var a in plano.Acoes)
        {
            switch (a.Tipo)
            {
                case TipoDeAcao.RegravarInicioAutomatico:
                    sb.AppendLine($"  início automático '{a.Alvo}' regravado (preferência mantida: LIGADO)");
                    sb.AppendLine($"      antes   {a.Antes}");
                    sb.AppendLine($"      depois  {a.Depois}");
                    break;
                case TipoDeAcao.RemoverInicioDuplicado:
                    sb.AppendLine($"  início automático duplicado '{a.Alvo}' removido");
                    sb.AppendLine($"      era     {a.Antes}");
                    break;
                case TipoDeAcao.RemoverAtalho:
                    sb.AppendLine($"  atalho retirado ({a.Depois}) e guardado: {a.Alvo}");
                    sb.AppendLine($"      alvo    {a.Antes}");
                    break;
                case TipoDeAcao.RemoverEntradaDeDesinstalacao:
                    sb.AppendLine($"  entrada de desinstalação por usuário removida: HKCU\\...\\Uninstall\\{a.Alvo}");
                    sb.AppendLine($"      valores {a.Antes}");
                    break;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Streams the file rather than loading it whole and returns lowercase hex.
    /// </summary>
    private static string Sha256(string arquivo)
    {
        using var fluxo = File.OpenRead(arquivo);
        return Convert.ToHexStringLower(SHA256.HashData(fluxo));
    }
}
