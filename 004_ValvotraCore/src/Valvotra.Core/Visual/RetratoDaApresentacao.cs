namespace Valvotra.Core.Visual;

/// <summary>
/// O quadro completo de um instante da pesquisa visual: o Porteiro, o
/// master switch e quantos modelos estavam de fato prontos.
///
/// <para>Existe para que o caminho quente continue sendo UMA porta so.
/// <c>DialogoWindow.MostrarBuscaVisual</c>, a CortinaVisual e o
/// coordenador do storyboard todos decidem pelo mesmo quadro — nunca
/// por quatro perguntas soltas vindas de lugares diferentes.</para>
/// </summary>
public sealed record RetratoDaApresentacao(
    RespostaDaApresentacao Resposta,
    bool Ativado,
    bool ModelosProntos,
    bool Instalando,
    bool HouveUsoAnterior);
