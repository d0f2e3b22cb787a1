using LorsaNex.Diagnostico;

namespace LorsaNex.Residente;

/// <summary>O diário de texto do residente ('agent.log' na pasta dos dados locais), com
/// tamanho limitado.</summary>
internal sealed class DiarioDoAgente
{
    private readonly DiarioEmArquivo _arquivo;

    /// <summary>O caminho explícito é o dos testes; a tarefa usa o padrão.</summary>
    internal DiarioDoAgente(string? caminho = null)
    {
        // The size cap handed to DiarioEmArquivo is 1L << 20, which is 1,048,576 bytes.
        _arquivo = new DiarioEmArquivo(caminho ?? CaminhoPadrao(), 1L << 20);
    }

    /// <summary>O caminho padrão do diário na pasta dos dados locais do residente.</summary>
    internal static string CaminhoPadrao() =>
        DiarioEmArquivo.CaminhoEmDadosLocais("agent.log");

    internal string Caminho => _arquivo.Caminho;

    internal void Escrever(string mensagem) => _arquivo.Escrever(mensagem);
}
