using LorsaNex.Index;
using LorsaNex.Relay;
using Valvotra.Core.Apresentacao;

namespace Valvotra.App
{
internal sealed partial class MainForm : Form
{
    // A consulta local numa tarefa de segundo plano: a UI não espera pelo disco.
    // A mensagem de espera chega só se a resposta tardar e sai quando ela chega.
    private async Task<DesfechoDaConsulta<SearchIndexStore.LoteDaBusca>> PedirConsultaLocal(
        string query, FiltroDeConteudo filtro, string mensagemDeEspera)
    {
        var pendente = _consultaLocal.Pedir(ct => _service.BuscarLote(query, filtro, null, ct));
        // This is a 250 ms grace period, so answers faster than that return without the waiting
        // message flashing.
        var tarefa = await Task.WhenAny(pendente, Task.Delay(250));
        if (tarefa != pendente)
        {
            var textoAnterior = _textoBaseDoEstado;
            ShowStatus(mensagemDeEspera);
            var resoluto = await pendente;
            // The status is restored only if the form is alive, the result is current and nothing
            // rewrote the status meanwhile. A previous text equal to the waiting message is
            // cleared instead of kept.
            if (!IsDisposed && !Disposing && resoluto.Vigente
                && string.Equals(_textoBaseDoEstado, mensagemDeEspera, StringComparison.Ordinal))
                ShowStatus(textoAnterior == mensagemDeEspera ? string.Empty : textoAnterior);
            return resoluto;
        }
        return await pendente;
    }
}
}
