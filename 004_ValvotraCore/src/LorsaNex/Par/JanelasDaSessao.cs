using System.Diagnostics;

namespace LorsaNex.Par;

/// <summary>
/// Conta, por PID, as janelas da sessão que estão abertas, para saber quando não resta
/// nenhuma.
/// </summary>
internal sealed class JanelasDaSessao
{
    private readonly HashSet<int> _abertas;
    private readonly Func<int, bool> _vivo;

    public JanelasDaSessao(Func<int, bool>? processoVivo = null)
    {
        _abertas = [];
        _vivo = processoVivo ?? ProcessoVivo;
    }

    /// <summary>
    /// Anota a janela como aberta ou fechada e diz se, sem contar a que acabou de mudar,
    /// não sobrou nenhuma. A conta é por PID.
    ///
    /// Os PIDs mortos saem aqui, na passada.
    /// </summary>
    internal bool Anunciar(int pid, bool abrindo)
    {
        lock (_abertas)
        {
            _abertas.RemoveWhere(p => p == pid || !_vivo(p));
            var zerou = _abertas.Count == 0;
            if (abrindo)
                _abertas.Add(pid);
            return zerou;
        }
    }

    private static bool ProcessoVivo(int pid)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            return !p.HasExited;
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }
}
