using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace LorsaNex.Walking;

internal sealed class PathPolicy
{
    private const int TetoDaMemoria = 20000;
    private static readonly long ValidadeDaMemoria = TimeSpan.FromSeconds(30).Ticks;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetLongPathNameW(string caminhoCurto, [Out] char[] caminhoLongo, uint tamanho);

    private static readonly HashSet<string> VolumeRootFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        "windows", "windows.old", "$windows.~ws", "$windows.~bt", "$winreagent",
        "program files", "program files (x86)", "programdata",
        "perflogs", "recovery", "msocache", "system volume information", "$recycle.bin", "$sysreset",
        "drivers", "intel", "amd", "nvidia", "config.msi",
    };

    private static readonly HashSet<string> AnywhereFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        "node_modules", "__pycache__", ".git", ".svn", ".hg", ".tox",
        ".venv", "venv", ".gradle", ".nuget", ".cache", ".next", ".parcel-cache",
        "obj", "bin", ".terraform", ".pytest_cache", ".mypy_cache",
    };

    // Extensões de arquivos de trabalho temporários — não são material de conhecimento.
    private static readonly HashSet<string> TemporaryExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        "tmp", "temp", "crdownload", "part", "partial", "download",
        "swp", "swo", "lock", "log1", "log2", "etl", "dmp", "chk",
    };

    private readonly string[][] _pastasDoValvotra;
    private readonly Func<string, CondicaoNoDisco?> _condicao;
    private readonly ConcurrentDictionary<string, (CondicaoNoDisco? Condicao, long Expira)> _memoria =
        new(StringComparer.OrdinalIgnoreCase);

    internal PathPolicy(
        IEnumerable<string>? pastasDoValvotra = null,
        Func<string, CondicaoNoDisco?>? condicaoNoDisco = null)
    {
        _pastasDoValvotra = (pastasDoValvotra ?? PastasDeDadosDoValvotra())
            .Select(Segmentos)
            .Where(s => s.Length > 0)
            .ToArray();
        _condicao = condicaoNoDisco ?? LerDoDisco;
    }

    // Caminhos da pasta de dados do Valvotra: o que fica sob `LocalApplicationData` e, se for
    // um link, também o destino resolvido.
    internal static IEnumerable<string> PastasDeDadosDoValvotra()
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        if (localAppData.Length == 0)
        {
            yield break;
        }

        var pasta = Path.Combine(localAppData, "Valvotra");
        yield return pasta;

        string? real = null;
        try
        {
            real = new DirectoryInfo(pasta).ResolveLinkTarget(returnFinalTarget: true)?.FullName;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }

        if (real is not null)
        {
            yield return real;
        }
    }

    internal static PathPolicy Default { get; } = new();

    internal bool AllowsDirectory(string absolutePath)
    {
        var segments = Split(absolutePath);
        if (segments.Length == 0)
        {
            return true;
        }

        if (AnywhereFolders.Contains(segments[segments.Length - 1]))
        {
            return false;
        }

        return !IsVolumeRootSystemFolder(segments);
    }

    internal bool AllowsFileName(string fileName) => AllowsFileNameCore(fileName);

    private static bool AllowsFileNameCore(string fileName)
    {
        if (fileName.StartsWith("~$", StringComparison.Ordinal))
        {
            return false;
        }

        var extension = Path.GetExtension(fileName);
        return extension.Length <= 1 || !TemporaryExtensions.Contains(extension[1..]);
    }

    internal bool AllowsPath(string absolutePath, bool isDirectory)
    {
        var segments = Split(absolutePath);
        if (segments.Length == 0)
        {
            return true;
        }

        // A pasta de dados do agente nunca é indexada, qualquer que seja a raiz escolhida.
        if (DentroDeUmaPastaDoValvotra(Segmentos(absolutePath)))
        {
            return false;
        }

        if (!isDirectory && !AllowsFileName(segments[segments.Length - 1]))
        {
            return false;
        }

        var upper = isDirectory ? segments.Length - 1 : segments.Length - 2;
        for (var i = 0; i <= upper; i++)
        {
            if (AnywhereFolders.Contains(segments[i]))
            {
                return false;
            }
        }

        return !IsVolumeRootSystemFolder(segments);
    }

    // Diz por que um caminho sob a raiz está protegido, olhando a política e, se pedido, os
    // atributos no disco do alvo e de cada antepassado até a raiz.
    internal MotivoDeProtecao? Protecao(
        string rootPath,
        string absolutePath,
        bool isDirectory,
        bool consultarDisco = true)
    {
        // Dois nomes do mesmo diretório (a forma curta, `C:\PROGRA~1\...`, e o caminho por
        // extenso) são comparados já expandidos.
        var alvo = ExpandirNomesCurtos(absolutePath);
        var segmentos = Segmentos(alvo);
        if (segmentos.Length == 0)
        {
            return null;
        }

        var raiz = rootPath is null ? [] : Segmentos(ExpandirNomesCurtos(rootPath));

        if (DentroDeUmaPastaDoValvotra(segmentos))
        {
            return MotivoDeProtecao.PastaDoValvotra;
        }

        // Dados de aplicativos de um perfil só são recusados quando a pasta `AppData` não está
        // dentro da raiz escolhida.
        var indice = IndiceDoAppData(segmentos);
        if (indice is int apdata && apdata >= raiz.Length)
        {
            return MotivoDeProtecao.AppData;
        }

        if (PoliticaRecusaAbaixoDaRaiz(segmentos, raiz, isDirectory))
        {
            return MotivoDeProtecao.PoliticaDeCaminho;
        }

        if (!consultarDisco || raiz.Length == 0 || !ComecaCom(segmentos, raiz))
        {
            return null;
        }

        var alcancado = alvo;
        for (var indiceDoSegmento = segmentos.Length; indiceDoSegmento > raiz.Length; indiceDoSegmento--)
        {
            var eAlvo = indiceDoSegmento == segmentos.Length;

            switch (CondicaoDe(alcancado))
            {
                case CondicaoNoDisco.Oculto:
                    return eAlvo ? MotivoDeProtecao.AlvoOculto : MotivoDeProtecao.AntepassadoOculto;
                case CondicaoNoDisco.DeSistema:
                    return eAlvo ? MotivoDeProtecao.AlvoDeSistema : MotivoDeProtecao.AntepassadoDeSistema;
                case CondicaoNoDisco.Link when !eAlvo || isDirectory:
                    return MotivoDeProtecao.AntepassadoLink;
                default:
                    var pai = Pai(alcancado);
                    if (pai is null)
                    {
                        return null;
                    }

                    alcancado = pai;
                    break;
            }
        }

        return null;
    }

    private static bool PoliticaRecusaAbaixoDaRaiz(string[] alvo, string[] raiz, bool isDirectory)
    {
        if (!isDirectory && !AllowsFileNameCore(alvo[^1]))
        {
            return true;
        }

        // Só contam as pastas recusadas que ficam abaixo da raiz escolhida.
        for (var i = isDirectory ? alvo.Length - 1 : alvo.Length - 2; i >= raiz.Length; i--)
        {
            if (AnywhereFolders.Contains(alvo[i]))
            {
                return true;
            }
        }

        // As pastas de sistema da raiz do volume só contam quando a raiz escolhida é o próprio
        // volume (ou nenhuma).
        return raiz.Length < 2 && IsVolumeRootSystemFolder(alvo);
    }

    internal static bool EstaDentro(string pasta, string caminho) =>
        ComecaCom(Segmentos(caminho), Segmentos(pasta));

    // Forma curta e forma longa do mesmo caminho são a mesma pasta: expandi-las impede que uma
    // pasta do Valvotra entre como raiz por uma das duas.
    internal bool PodeSerRaiz(string rootPath) =>
        !DentroDeUmaPastaDoValvotra(Segmentos(ExpandirNomesCurtos(rootPath)));

    private bool DentroDeUmaPastaDoValvotra(string[] alvo)
    {
        foreach (var pasta in _pastasDoValvotra)
        {
            if (ComecaCom(alvo, pasta))
            {
                return true;
            }
        }

        return false;
    }

    private static int? IndiceDoAppData(string[] s)
    {
        if (s.Length < 4 || !s[0].EndsWith(':'))
        {
            return null;
        }

        if (Igual(s[1], "Users") && Igual(s[3], "AppData"))
        {
            return 3;
        }

        if (Igual(s[1], "Documents and Settings"))
        {
            if (Igual(s[3], "Application Data") || Igual(s[3], "Local Settings"))
            {
                return 3;
            }
        }

        return null;
    }

    private static bool Igual(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private static bool ComecaCom(string[] alvo, string[] prefixo)
    {
        if (alvo.Length < prefixo.Length)
        {
            return false;
        }

        for (var i = 0; i < prefixo.Length; i++)
        {
            if (!Igual(alvo[i], prefixo[i]))
            {
                return false;
            }
        }

        return true;
    }

    // Forma longa do Windows (`\\?\C:\...` e `\\?\UNC\...`) e as de dispositivo (`\\.\...`) dizem a
    // mesma coisa do caminho comum: tira-se o prefixo antes de quebrar.
    internal static string[] Segmentos(string caminho)
    {
        var semPrefixo = caminho;
        if (semPrefixo.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
        {
            semPrefixo = @"\\" + semPrefixo.Substring(8);
        }
        else if (semPrefixo.StartsWith(@"\\?\", StringComparison.Ordinal) ||
                 semPrefixo.StartsWith(@"\\.\", StringComparison.Ordinal))
        {
            semPrefixo = semPrefixo.Substring(4);
        }

        var segmentos = new List<string>();
        foreach (var raw in semPrefixo.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries))
        {
            if (raw == ".")
            {
                continue;
            }

            // Um `..` nunca sobe acima do primeiro segmento.
            if (raw == "..")
            {
                if (segmentos.Count > 1)
                {
                    segmentos.RemoveAt(segmentos.Count - 1);
                }

                continue;
            }

            // O Windows ignora espaços e pontos no fim de um componente ao resolver o caminho.
            // Um componente que só tenha esses caracteres fica como está.
            var normalizado = raw.TrimEnd(' ', '.');
            segmentos.Add(normalizado.Length == 0 ? raw : normalizado);
        }

        return segmentos.ToArray();
    }

    private static string? Pai(string caminho)
    {
        var aparado = caminho.TrimEnd('\\', '/');
        var posicao = aparado.LastIndexOfAny(['\\', '/']);
        return posicao > 0 ? aparado[..posicao] : null;
    }

    // Guarda por pouco tempo a condição lida do disco, para não repetir a mesma consulta a cada
    // caminho: uma mudança no disco vale no máximo trinta segundos depois.
    private CondicaoNoDisco? CondicaoDe(string caminho)
    {
        var agora = DateTime.UtcNow.Ticks;
        if (_memoria.TryGetValue(caminho, out var guardada) && guardada.Expira > agora)
        {
            return guardada.Condicao;
        }

        var condicao = _condicao(caminho);
        if (_memoria.Count > TetoDaMemoria)
        {
            _memoria.Clear();
        }

        _memoria[caminho] = (condicao, agora + ValidadeDaMemoria);
        return condicao;
    }

    private static CondicaoNoDisco? LerDoDisco(string caminho)
    {
        try
        {
            var atributos = File.GetAttributes(caminho);

            if ((atributos & FileAttributes.Hidden) != 0)
            {
                return CondicaoNoDisco.Oculto;
            }

            if ((atributos & FileAttributes.System) != 0)
            {
                return CondicaoNoDisco.DeSistema;
            }

            // Um diretório que é ponto de nova análise só conta como link se tiver destino.
            if ((atributos & FileAttributes.ReparsePoint) != 0 && (atributos & FileAttributes.Directory) != 0)
            {
                try
                {
                    return new DirectoryInfo(caminho).LinkTarget is null ? CondicaoNoDisco.Normal : CondicaoNoDisco.Link;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Um destino ilegível é tratado como link.
                    return CondicaoNoDisco.Link;
                }
            }

            return CondicaoNoDisco.Normal;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or System.Security.SecurityException)
        {
            return null;
        }
    }

    // Expande nomes curtos (`PROGRA~1`) no Windows; se a expansão falhar, o caminho volta como veio.
    private static string ExpandirNomesCurtos(string caminho)
    {
        if (!OperatingSystem.IsWindows() || !caminho.Contains('~'))
        {
            return caminho;
        }

        try
        {
            var buffer = new char[32768];
            var comprimento = GetLongPathNameW(caminho, buffer, (uint)buffer.Length);
            return comprimento > 0 && comprimento < buffer.Length
                ? new string(buffer, 0, (int)comprimento)
                : caminho;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or ArgumentException)
        {
            return caminho;
        }
    }

    internal static bool Contains(string outerPathKey, string innerPathKey)
    {
        if (outerPathKey.Equals(innerPathKey, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (!innerPathKey.StartsWith(outerPathKey, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return IsSeparator(outerPathKey[outerPathKey.Length - 1]) || IsSeparator(innerPathKey[outerPathKey.Length]);
    }

    private static bool IsSeparator(char character) => character == '/' || character == '\\';

    private static bool IsVolumeRootSystemFolder(string[] segments) =>
        segments.Length >= 2 && segments[0].EndsWith(':') && VolumeRootFolders.Contains(segments[1]);

    private static string[] Split(string absolutePath) =>
        absolutePath.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries);
}
