namespace LorsaNex.Diagnostico;

/// <summary>
/// Diário diagnóstico em arquivo: escrita por linha via <c>File.AppendAllText</c>, com giro para ".anterior" ao atingir o teto.
/// </summary>
/// <remarks>
/// Caminho e teto entram pelo construtor.
/// </remarks>
internal sealed class DiarioEmArquivo
{
    /// <summary>
    /// 1048576 is 1024 × 1024.
    /// </summary>
    internal const long TetoPadraoEmBytes = 1048576; // 1 MiB: diário diagnóstico, não registro

    private readonly string _caminho;
    private readonly long _teto;
    private readonly System.Threading.Lock _trava = new();
    private readonly System.Diagnostics.Stopwatch _desdeAPartida = System.Diagnostics.Stopwatch.StartNew();

    internal DiarioEmArquivo(string caminho, long tetoEmBytes = TetoPadraoEmBytes)
    {
        _caminho = caminho;
        _teto = tetoEmBytes;
    }

    /// <summary>O caminho de um diário de nome <paramref name="nome"/> sob "%LOCALAPPDATA%\Velefant\".</summary>
    internal static string CaminhoEmDadosLocais(string nome) =>
        System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valvotra", nome);

    /// <summary>O caminho em que <c>Escrever</c> tenta gravar.</summary>
    internal string Caminho => _caminho;

    /// <summary>
    /// Carimbo em dois sentidos: o relógio da máquina e o decorrido desde a criação do diário.
    /// </summary>
    internal void Escrever(string mensagem)
    {
        // Read before taking the lock, so the offset marks when the call was made, not when the
        // lock was granted.
        TimeSpan id = _desdeAPartida.Elapsed;
        // Invariant culture keeps digits and separators the same whatever the machine locale.
        string linha = string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff}  +{(int)id.TotalHours:D2}:{id.Minutes:D2}:{id.Seconds:D2}  {mensagem}{Environment.NewLine}");
        try
        {
            using (_trava.EnterScope())
            {
                string? pasta = System.IO.Path.GetDirectoryName(_caminho);
                // A bare file name yields an empty folder, and the file then lands in the working
                // directory.
                if (!string.IsNullOrEmpty(pasta)) System.IO.Directory.CreateDirectory(pasta);
                // Size is checked before the append, so the file can pass the ceiling by one line.
                // Only one ".anterior" is kept, and each rotation replaces it.
                Girar();
                System.IO.File.AppendAllText(_caminho, linha);
            }
        }
        // Diagnóstico NUNCA pode derrubar o agente.
        catch (System.IO.IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private void Girar()
    {
        System.IO.FileInfo info = new(_caminho);
        if (info.Exists && info.Length >= _teto)
            System.IO.File.Move(_caminho, _caminho + ".anterior", overwrite: true);
    }
}
