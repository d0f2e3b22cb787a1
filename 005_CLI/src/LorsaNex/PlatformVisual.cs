using System.Runtime.InteropServices;
using Microsoft.ML.OnnxRuntime;
using Valvotra.Core.Torre;
using Valvotra.Core.Visual;

namespace LorsaNex;

/// <summary>
/// A busca visual do Agent neste sistema: os modelos do manifesto assinado
/// (<see cref="AmbienteDeModelos.Producao"/>, ou o servidor local de <c>VALVOTRA_SERVIDOR</c>),
/// o índice visual em <c>%LOCALAPPDATA%\Valvotra</c>, as torres no ONNX Runtime e as fotos lidas
/// pelo ImageSharp. Nulo onde o ONNX Runtime não tem biblioteca nativa.
/// </summary>
internal static class PlatformVisual
{
    /// <summary>
    /// O serviço composto, ou <c>null</c> quando esta plataforma não roda as torres. Uma
    /// biblioteca nativa que não carrega sobe daqui (<see cref="DllNotFoundException"/>,
    /// <see cref="TypeInitializationException"/>…) para o Agent declarar e seguir sem o visual.
    /// </summary>
    internal static ServicoVisualDoAgente? ParaEstaPlataforma(PastasAutorizadas pastas)
    {
        // Checked before OrtEnv is touched, because on a platform without the native library that
        // call would throw.
        if (!OnnxNestaPlataforma()) return null;
        // Carrega a biblioteca nativa já aqui: a falha aparece na partida, não na primeira foto.
        _ = OrtEnv.Instance();

        // The version passed is major.minor.build: 1.0.2 for an assembly version of 1.0.2.0. It is
        // null when the assembly has no version.
        var gerenciador = new GerenciadorDeModelosVisuais(
            new ProvedorHttps(AmbienteDeModelos.Producao),
            GerenciadorDeModelosVisuais.RaizPadrao(),
            ChaveiroDeModelos.DoApp,
            typeof(PlatformVisual).Assembly.GetName().Version?.ToString(3));
        // Shared by the service and the tower factory, so both resolve artifacts from the same
        // manager and the same model set.
        string? CaminhoDoArtefato(string artefato)
            => gerenciador.CaminhoLocal(artefato, RegistroDeModelosVisuais.ConjuntoDeModelos);
        var caminhoDoIndice = IndiceVisualStore.CaminhoPadrao();

        // The index path is computed once. The store itself is opened only when the service calls
        // abrirIndice.
        return new ServicoVisualDoAgente(
            CaminhoDoArtefato,
            abrirIndice: () => new IndiceVisualStore(caminhoDoIndice),
            fabrica: new FabricaDeTorresOnnx(CaminhoDoArtefato),
            decodificador: new DecodificadorDeFotos(),
            pastas: pastas,
            gerenciador: gerenciador);
    }

    /// <summary>Onde o pacote do ONNX Runtime traz a biblioteca nativa.</summary>
    private static bool OnnxNestaPlataforma() => RuntimeInformation.ProcessArchitecture switch
    {
        Architecture.X64 => OperatingSystem.IsWindows() || OperatingSystem.IsLinux(),
        Architecture.Arm64 => OperatingSystem.IsWindows() || OperatingSystem.IsLinux() || OperatingSystem.IsMacOS(),
        _ => false,
    };
}
