/*
 * Three verdicts for a pair: Atende, Recusa or Reler; Atende is the zero default.
 */
namespace Valvotra.Core.Apresentacao;

public enum VereditoDoPar
{
    Atende,
    Recusa,
    Reler,
}
