namespace LorsaNex.Instalacao;

/// <summary>O que a migração faria a este usuário: as ações e as instalações antigas achadas.</summary>
internal sealed record PlanoDeMigracao(
    string PastaDaInstalacao,
    IReadOnlyList<AcaoDeMigracao> Acoes,
    IReadOnlyList<InstalacaoAntiga> InstalacoesAntigas)
{
    /// <summary>
    /// Only actions count. Old installations found without any action still mean nothing to do, and
    /// Aplicar writes no log.
    /// </summary>
    internal bool NadaAFazer => Acoes.Count == 0;
}

/// <summary>Uma mudança da migração: o alvo, o valor antes e o depois (ou o rótulo do atalho).</summary>
internal sealed record AcaoDeMigracao(TipoDeAcao Tipo, string Alvo, string Antes, string? Depois);

/// <summary>
/// Depois holds the new command line for RegravarInicioAutomatico, the folder label for
/// RemoverAtalho, and null otherwise. Alvo is a Run value name, a shortcut path or a key name.
/// </summary>
internal enum TipoDeAcao
{
    RegravarInicioAutomatico,
    RemoverInicioDuplicado,
    RemoverAtalho,
    RemoverEntradaDeDesinstalacao,
}

/// <summary>Uma instalação por usuário achada, e por onde foi achada.</summary>
internal sealed record InstalacaoAntiga(string Pasta, string Origem);

/// <summary>As pastas do perfil que a migração consulta.</summary>
internal sealed record PastasDoUsuario(string DadosLocais, string MenuIniciar, string AreaDeTrabalho, string Inicializar);

/// <summary>O registro do usuário (HKCU) que a migração lê e altera.</summary>
internal interface IRegistroDoUsuario
{
    IReadOnlyList<KeyValuePair<string, string>> ValoresDoRun();

    void GravarNoRun(string nome, string valor);

    void ApagarDoRun(string nome);

    IReadOnlyList<KeyValuePair<string, string>>? EntradaDeDesinstalacaoPorUsuario();

    void ApagarEntradaDeDesinstalacaoPorUsuario();
}

/// <summary>A linha que o início automático grava no Run, e o executável de volta dela.</summary>
internal static class InicioAutomatico
{
    /// <summary>No logon só o Agent sobe; a janela abre quando o usuário pede.</summary>
    internal const string Argumento = "--iniciar-agente";

    /// <summary>
    /// Example: C:\Program Files\Valvotra\Valvotra.exe gives "\"C:\Program
    /// Files\Valvotra\Valvotra.exe\" --iniciar-agente". The quotes keep the space from splitting
    /// the path.
    /// </summary>
    internal static string LinhaDeComando(string executavel) => $"\"{executavel}\" {Argumento}";

    internal static string? ExecutavelDaLinha(string linha)
    {
        var texto = linha.Trim();
        if (texto.Length == 0)
        {
            return null;
        }

        if (texto[0] == '"')
        {
            var fim = texto.IndexOf('"', 1);
            // Returns the text between the first two quotes. An empty pair or an unclosed quote
            // gives null.
            return fim > 1 ? texto[1..fim] : null;
        }

        var exe = texto.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        // Unquoted text is cut right after the first ".exe", so "C:\Program Files\X.exe -a" keeps
        // the space. Without ".exe", or with it at position 0, the first space-separated word is
        // used.
        return exe > 0 ? texto[..(exe + 4)] : texto.Split(' ')[0];
    }
}

/// <summary>Caminhos do Windows comparados como o Windows compara: sem caixa e sem barra final.</summary>
internal static class CaminhoDoWindows
{
    /// <summary>
    /// Only slashes and trailing backslashes are handled; "." and ".." segments are not resolved.
    /// </summary>
    internal static string Normalizar(string caminho) =>
        caminho.Replace('/', '\\').TrimEnd('\\');

    internal static bool Iguais(string a, string b) =>
        string.Equals(Normalizar(a), Normalizar(b), StringComparison.OrdinalIgnoreCase);

    internal static string Pasta(string executavel)
    {
        var normalizado = Normalizar(executavel);
        var barra = normalizado.LastIndexOf('\\');
        // A path without a backslash gives "", which Antiga ignores.
        return barra < 0 ? "" : normalizado[..barra];
    }

    internal static bool EhExecutavelDoValvotra(string executavel)
    {
        var nome = Normalizar(executavel);
        // With no backslash, LastIndexOf gives -1, and -1 + 1 keeps the whole string.
        nome = nome[(nome.LastIndexOf('\\') + 1)..];
        return nome.Equals("Valvotra.exe", StringComparison.OrdinalIgnoreCase)
            || nome.Equals("LorsaNex.exe", StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>O alvo de um atalho <c>.lnk</c>, lido do próprio arquivo (MS-SHLLINK, LinkInfo).</summary>
internal static class AtalhoDoWindows
{
    internal static string? Alvo(string atalho)
    {
        try
        {
            var b = File.ReadAllBytes(atalho);
            // The file must hold at least the 76-byte header, and its first four bytes must equal
            // that same size.
            if (b.Length < 76 || BitConverter.ToInt32(b, 0) != 0x4C)
            {
                return null;
            }

            var flags = BitConverter.ToInt32(b, 20);
            var pos = 76;
            // Bit 0 means an ID list comes first. It is skipped using its 2-byte length prefix.
            if ((flags & 0x1) != 0)
            {
                pos += 2 + BitConverter.ToUInt16(b, pos);
            }

            // Without bit 1 there is no LinkInfo, so there is no target path to read.
            if ((flags & 0x2) == 0 || pos + 28 > b.Length)
            {
                return null;
            }

            // The offset at LinkInfo+16 is relative to the start of LinkInfo. The path ends at the
            // first zero byte.
            var basePath = pos + BitConverter.ToInt32(b, pos + 16);
            var fim = Array.IndexOf(b, (byte)0, basePath);
            // Code page 0 is the system ANSI page, which on .NET needs the code-pages provider
            // registered.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            return fim > basePath ? System.Text.Encoding.GetEncoding(0).GetString(b, basePath, fim - basePath) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }
}
