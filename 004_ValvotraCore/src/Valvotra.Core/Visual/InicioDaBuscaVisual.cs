namespace Valvotra.Core.Visual;

/// <summary>
/// O auto de abertura: a primeira busca só parte depois de o retrato
/// do catálogo já ter sido lido.
/// </summary>
/// <remarks>
/// Enquanto o retrato não chega, a consulta fica guardada e a página
/// mostra o estado de carregamento; quando ele chega, a consulta parte
/// liberada, é descartada ou segue esperando a instalação do catálogo.
/// </remarks>
public sealed class InicioDaBuscaVisual
{
    private readonly System.Action _pedirRetrato;
    private readonly System.Action<string, ContextoDaBusca> _buscar;
    private readonly System.Action<string, ContextoDaBusca> _abrirCarregando;
    private readonly System.Action _ocultar;
    // A consulta que aguarda o retrato do catálogo.
    private (string consulta, bool buscaAqui, int remotos)? _esperando;
    private bool _esperaSilenciosa;
    private bool _retratoEmVoo;
    private bool _encerrado;
    private bool _instalando;

    // Todo pedido leva um número: pedido antigo pode voltar depois do
    // novo, e o porteiro impede que ele decida o estado.
    private long _bilheteEmitido;
    private long _bilheteAplicado;

    // Quantos pedidos numerados ainda não voltaram.
    private int _emVoo;

    public InicioDaBuscaVisual(
        System.Action pedirRetrato,
        System.Action<string, ContextoDaBusca> buscar,
        System.Action<string, ContextoDaBusca> abrirCarregando,
        System.Action ocultar)
    {
        System.ArgumentNullException.ThrowIfNull(pedirRetrato);
        System.ArgumentNullException.ThrowIfNull(buscar);
        System.ArgumentNullException.ThrowIfNull(abrirCarregando);
        System.ArgumentNullException.ThrowIfNull(ocultar);
        _pedirRetrato = pedirRetrato;
        _buscar = buscar;
        _abrirCarregando = abrirCarregando;
        _ocultar = ocultar;
    }

    /// <summary>
    /// O catálogo está se instalando e nenhum pedido está no ar: ler de
    /// novo é seguro.
    /// </summary>
    public bool DeveReler
        => !_encerrado && _instalando && _emVoo == 0;

    /// <summary>
    /// O número do pedido que a página está por fazer.
    /// </summary>
    public long NovoBilhete()
    {
        _emVoo++;
        return ++_bilheteEmitido;
    }

    /// <summary>
    /// Lança a consulta, ou a guarda até o retrato do catálogo chegar.
    /// </summary>
    /// <param name="podeBuscar">
    /// O que o retrato do catálogo já disse: <see langword="true"/> ou
    /// <see langword="false"/> fazem a consulta partir agora;
    /// <see langword="null"/> guarda a consulta e pede o retrato.
    /// </param>
    /// <param name="instalando">
    /// Se o catálogo está se instalando; com <paramref name="podeBuscar"/>
    /// falso, a consulta parte sem base e segue guardada em silêncio.
    /// </param>
    public void Disparar(
        string consulta,
        bool buscaAqui,
        int remotos,
        bool? podeBuscar,
        bool instalando = false)
    {
        if (_encerrado)
        {
            return;
        }

        if (podeBuscar is { } liberada)
        {
            _instalando = instalando;
            if (!liberada && instalando)
            {
                // Só a instalação justifica esperar: busca sem base agora
                // e guarda a consulta para quando o catálogo ficar pronto.
                _esperando = (consulta, buscaAqui, remotos);
                _esperaSilenciosa = true;
                _buscar(consulta, new ContextoDaBusca(buscaAqui, remotos, false));
                return;
            }

            _esperando = null;
            _esperaSilenciosa = false;
            _buscar(consulta, new ContextoDaBusca(buscaAqui, remotos, liberada));
            return;
        }

        _esperando = (consulta, buscaAqui, remotos);
        _esperaSilenciosa = false;
        _abrirCarregando(consulta, new ContextoDaBusca(buscaAqui, remotos, true));
        if (_retratoEmVoo)
        {
            return;
        }

        _retratoEmVoo = true;
        _pedirRetrato();
    }

    /// <summary>
    /// O retrato chegou sem número de pedido.
    /// </summary>
    public void RetratoChegou(bool? podeBuscar)
        => RetratoChegou(0L, podeBuscar, false);

    /// <summary>
    /// O retrato de um pedido, respondido pelo seu número.
    /// </summary>
    /// <param name="bilhete">
    /// O número do pedido; <c>0</c> quando o retrato não tem número.
    /// </param>
    /// <returns>
    /// <see langword="true"/> quando o retrato foi aplicado;
    /// <see langword="false"/> quando foi ignorado.
    /// </returns>
    public bool RetratoChegou(long bilhete, bool? podeBuscar, bool instalando)
    {
        if (bilhete > 0 && _emVoo > 0)
        {
            _emVoo--;
        }

        if (_emVoo == 0)
        {
            _retratoEmVoo = false;
        }

        if (_encerrado)
        {
            return false;
        }

        if (bilhete > 0 && bilhete <= _bilheteAplicado)
        {
            // Mais antigo não decide nada: quem manda é o pedido que já
            // chegou.
            return false;
        }

        if (podeBuscar is null && _instalando)
        {
            // Retrato indeterminado durante a instalação: a consulta
            // segue esperando o catálogo.
            return false;
        }

        if (bilhete > 0)
        {
            _bilheteAplicado = bilhete;
        }

        _instalando = podeBuscar is not null && instalando;
        if (podeBuscar == true)
        {
            Liberar(partir: true);
        }
        else if (!_instalando)
        {
            Liberar(partir: false);
        }
        else if (_esperando is not null && !_esperaSilenciosa)
        {
            // O catálogo se instala: a consulta segue guardada, mas o
            // carregamento sai da tela.
            _esperaSilenciosa = true;
            _ocultar();
        }

        return true;
    }

    private void Liberar(bool partir)
    {
        if (_esperando is not { } esperando)
        {
            return;
        }

        var silencioso = _esperaSilenciosa;
        _esperando = null;
        _esperaSilenciosa = false;
        if (partir)
        {
            _buscar(esperando.consulta, new ContextoDaBusca(esperando.buscaAqui, esperando.remotos, true));
        }
        else if (!silencioso)
        {
            _ocultar();
        }
    }

    /// <summary>
    /// A consulta guardada foi abandonada.
    /// </summary>
    public void Cancelar()
    {
        _esperando = null;
        _esperaSilenciosa = false;
    }

    /// <summary>
    /// A janela morreu de outro jeito.
    /// </summary>
    public void Encerrar()
    {
        _encerrado = true;
        _esperando = null;
        _esperaSilenciosa = false;
    }
}
