namespace Valvotra.Core.Visual;

/// <summary>
/// O dono do tempo da cortina visual: decide quando abrir.
///
/// <para>Aqui o relogio e injetado (uma funcao que o ponto de
/// montagem entrega): o mesmo contrato do <see cref="ControleDaCortina"/>,
/// um patamar abaixo.</para>
/// </summary>
public sealed class CoordenadorDaApresentacao
{
    /// <summary>Tentativas por rodada.</summary>
    public const int TentativasPorRodada = 8;

    /// <summary>
    /// Teto real de toda a espera, somado por todas as rodadas.
    /// <c>ScribeSaudeOrquestrador</c> reacende <c>SubprocessoRodando</c>
    /// por autonomia, e sem teto o coordenador seria reaceso a cada
    /// reabertura.
    /// </summary>
    public const int TetoDeTentativas = 24;

    /// <summary>
    /// 750ms espacam as consultas dentro da rodada (8 tentativas ~6s) —
    /// grosseiro o bastante para nao roubar CPU de quem treina, fino o
    /// bastante para a cortina nao parecer travada.
    /// </summary>
    public static readonly TimeSpan EsperaPadrao = TimeSpan.FromMilliseconds(750);

    private readonly Func<RetratoDaApresentacao?> _consultar;
    private readonly Action<Action> _naInterface;
    private readonly Func<bool> _vivo;
    private readonly Action _exibir;
    private readonly ControleDaApresentacao _guarda;
    private readonly TimeSpan _espera;

    // Uma rodada de cada vez.
    private int _rodando;
    private int _tentativas;
    private int _resolvido;

    public CoordenadorDaApresentacao(
        Func<RetratoDaApresentacao?> consultar,
        Action<Action> naInterface,
        Func<bool> vivo,
        Action exibir,
        ControleDaApresentacao? guarda = null,
        TimeSpan? espera = null)
    {
        ArgumentNullException.ThrowIfNull(consultar);
        ArgumentNullException.ThrowIfNull(naInterface);
        ArgumentNullException.ThrowIfNull(vivo);
        ArgumentNullException.ThrowIfNull(exibir);

        _consultar = consultar;
        _naInterface = naInterface;
        _vivo = vivo;
        _exibir = exibir;
        _guarda = guarda ?? new ControleDaApresentacao();
        _espera = espera ?? EsperaPadrao;
    }

    /// <summary>Em que ponto uma partida esta. Leitura apenas.</summary>
    public EstadoDoCoordenador Estado { get; private set; }

    /// <summary>Quantas consultas o coordenador ja fez, somando todas as
    /// rodadas; o limite absoluto e <see cref="TetoDeTentativas"/>.</summary>
    public int Tentativas => Volatile.Read(ref _tentativas);

    /// <summary>
    /// Verdadeiro enquanto a apresentacao nao se resolveu e o teto real
    /// (24 tentativas) ainda nao foi atingido.
    /// </summary>
    public bool PermiteNovaTentativa =>
        !Resolvido && Tentativas < TetoDeTentativas;

    /// <summary>
    /// A tarefa da ultima rodada iniciada, <c>null</c> antes do primeiro
    /// <see cref="Iniciar"/> que vingou.
    ///
    /// <para>Existe para quem decide o desligamento real de um processo
    /// saber se o coordenador terminou a tarefa iniciada em
    /// <see cref="Iniciar"/> antes do processo poder morrer.</para>
    /// </summary>
    public Task? EmCurso { get; private set; }

    /// <summary>
    /// Inicia a rodada se ainda ha tentativa a fazer, ao coordenador
    /// nao foi dito para nao amanhecer e ninguem disse que ela ja
    /// venceu, e se nao ha outra rodada em curso.
    /// </summary>
    /// <param name="ct">
    /// Nascida no DESLIGAMENTO, nunca no encerramento da rodada: uma
    /// rodada que ja mostrou a cortina nao e cancelada por quem a iniciou.
    /// </param>
    public bool Iniciar(CancellationToken ct = default)
    {
        if (!PermiteNovaTentativa)
        {
            return false;
        }
        if (!_vivo())
        {
            return false;
        }
        if (Interlocked.CompareExchange(ref _rodando, 1, 0) != 0)
        {
            return false;
        }
        // Conferida de novo depois do Interlocked: dois chamadores
        // concorrentes podiam os dois enxergar "pode" antes de entrar.
        if (!PermiteNovaTentativa)
        {
            Volatile.Write(ref _rodando, 0);
            return false;
        }
        Estado = EstadoDoCoordenador.AguardandoAgent;
        EmCurso = Task.Run(() => Rodada(ct), ct);
        return true;
    }

    private async Task Rodada(CancellationToken ct)
    {
        try
        {
            for (int i = 0; i < TentativasPorRodada; i++)
            {
                if (ct.IsCancellationRequested || !_vivo())
                {
                    Encerrar(resolvido: false);
                    return;
                }
                // Teto global por cima dos parciais: atingido, a
                // apresentacao se da por resolvida e rodadas posteriores
                // nem comecam.
                if (Volatile.Read(ref _tentativas) >= TetoDeTentativas)
                {
                    Encerrar(resolvido: true);
                    return;
                }
                Interlocked.Increment(ref _tentativas);

                Estado = EstadoDoCoordenador.Consultando;
                RetratoDaApresentacao? retrato = _consultar();

                if (retrato is null)
                {
                    // A pasta de modelos ainda nao respondeu: o Agent
                    // costuma amanhecer no meio da volta. Espera outra volta.
                    Estado = EstadoDoCoordenador.AguardandoAgent;
                    await Task.Delay(_espera, ct).ConfigureAwait(false);
                    continue;
                }

                if (!ApresentacaoDaBuscaVisual.DeveApresentar(
                        retrato.Resposta, retrato.Ativado, retrato.ModelosProntos,
                        retrato.Instalando, janelaPronta: true, retrato.HouveUsoAnterior))
                {
                    // O predicado mandou nao exibir: montar a janela
                    // seria exatamente o custo que ninguem pediu.
                    Encerrar(resolvido: true);
                    return;
                }

                Estado = EstadoDoCoordenador.Exibindo;
                _naInterface(() =>
                {
                    if (!_vivo())
                    {
                        return;
                    }
                    if (_guarda.Considerar(
                            retrato.Resposta, retrato.Ativado, retrato.ModelosProntos,
                            retrato.Instalando, janelaPronta: true, retrato.HouveUsoAnterior))
                    {
                        _exibir();
                    }
                });
                Encerrar(resolvido: true);
                return;
            }

            // 8 voltas e o Agent nao preencheu a pasta. Encerra SEM
            // abrir a cortina.
            Encerrar(resolvido: false);
        }
        catch (OperationCanceledException)
        {
            Encerrar(resolvido: false);
        }
        finally
        {
            Volatile.Write(ref _rodando, 0);
        }
    }

    private void Encerrar(bool resolvido)
    {
        if (resolvido)
        {
            Volatile.Write(ref _resolvido, 1);
        }
        Estado = EstadoDoCoordenador.Encerrado;
    }

    /// <summary>
    /// Verdadeiro se a rodada ja mostrou a cortina, foi encerrada
    /// porque a apresentacao deixou de se justificar ou esgotou o teto
    /// de tentativas.
    /// </summary>
    public bool Resolvido => Volatile.Read(ref _resolvido) != 0;
}
