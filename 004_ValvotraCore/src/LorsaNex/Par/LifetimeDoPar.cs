namespace LorsaNex.Par;

// Um passe de uso do par. Soltá-lo (Dispose) devolve o passe uma única vez, por mais que seja chamado.
internal sealed class PasseDoPar : IDisposable
{
    private readonly Action _soltar;
    private bool _solto;
    internal string Motivo { get; }
    private readonly System.Threading.Lock _trava = new();

    internal PasseDoPar(string motivo, Action soltar)
    {
        Motivo = motivo;
        _soltar = soltar;
    }

    public void Dispose()
    {
        bool jaSolto;
        lock (_trava)
        {
            // Reading and setting the flag under one lock means only one concurrent Dispose sees
            // false.
            jaSolto = _solto;
            _solto = true;
        }
        // The release runs outside the lock.
        if (!jaSolto) _soltar();
    }
}

// Lifetime do par: cada usuário segura um passe com o seu motivo; quando o último passe é devolvido,
// avisa que o par ficou sem usuários.
internal sealed class LifetimeDoPar(Action aoFicarSemUsuarios)
{
    private readonly System.Threading.Lock _trava = new();
    private readonly Dictionary<PasseDoPar, string> _usuarios = new();
    private EstadoDoPar _estado;

    internal EstadoDoPar EstadoAtual
    {
        get { lock (_trava) return _estado; }
    }

    internal int QuantosUsuarios
    {
        get { lock (_trava) return _usuarios.Count; }
    }

    internal IReadOnlyList<string> MotivosVivos
    {
        get { lock (_trava) return [.. _usuarios.Values.Order(StringComparer.Ordinal)]; }
    }

    internal void MudarPara(EstadoDoPar novo)
    {
        lock (_trava) _estado = novo;
    }

    internal PasseDoPar Adquirir(string motivo)
    {
        PasseDoPar? passe = null;
        // The lambda only runs on Dispose, after assignment, so passe is non-null there. Each call
        // makes a new key, so repeated reasons are all counted.
        passe = new PasseDoPar(motivo, () => Devolver(passe!));
        lock (_trava) _usuarios[passe] = motivo;
        return passe;
    }

    private void Devolver(PasseDoPar passe)
    {
        bool semUsuarios;
        lock (_trava)
        {
            _usuarios.Remove(passe);
            semUsuarios = _usuarios.Count == 0;
        }
        // This runs outside the lock, so a new pass may already exist when it fires.
        if (semUsuarios) aoFicarSemUsuarios();
    }
}
