using System.Runtime.InteropServices;
using Valvotra.Core.Visual;

namespace Valvotra.App.Visual;

/// <summary>
/// O custo da rede pela API do Windows: <c>INetworkCostManager</c>. Devolve
/// <see cref="CustoDaRede.Desconhecida"/> quando a API não responde.
/// </summary>
internal static partial class CustoDaRedeDoWindows
{
    // interface INetworkCostManager; o GUID é o do SDK.
    [ComImport, Guid("DCB00008-570F-4A9B-8D69-199FDBA5723B"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface INetworkCostManager
    {
        void GetCost(out uint custo, nint destino);
    }

    // coclass NetworkListManager, que implementa INetworkCostManager; o CLSID é o do SDK.
    [ComImport, Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B")]
    private class GerenciadorDeRedes
    {
    }

    private const uint Irrestrita = 0x0001; // NLM_CONNECTION_COST_UNRESTRICTED

    internal static CustoDaRede Agora()
    {
        try
        {
            // The cast performs the COM interface query. If it fails, the result is
            // InvalidCastException, which is caught below.
            var gerenciador = (INetworkCostManager)new GerenciadorDeRedes();
            // A zero destination asks for the cost of the machine's connection as a whole, not of
            // one address.
            gerenciador.GetCost(out uint custo, 0);
            // Nada informado pelo Windows: custo desconhecido.
            if (custo == 0) return CustoDaRede.Desconhecida;
            // Irrestrita é livre; qualquer outro custo conta como medida.
            return (custo & Irrestrita) != 0 ? CustoDaRede.Livre : CustoDaRede.Limitada;
        }
        catch (Exception ex) when (ex is COMException or InvalidCastException
                                       or NotSupportedException or DllNotFoundException)
        {
            // A API de custo da rede não existe aqui.
            return CustoDaRede.Desconhecida;
        }
    }
}
