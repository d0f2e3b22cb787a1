/*
 * Records that carry the result of filtering by folders. Each group keeps a device's remaining
 * files and photos, plus its counts before filtering, so a caller can tell items the filter hid
 * from groups that were already empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Valvotra.Core.Apresentacao
{
    internal sealed record GrupoFiltrado(
        string Aparelho,
        IReadOnlyList<object> Arquivos,
        IReadOnlyList<object> Fotos,
        int ArquivosAntes,
        int FotosAntes,
        bool FiltroAtivo)
    {
        /// <summary>
        /// True only while the filter is on and removed everything. With 3 files and 0 photos
        /// before and none after, it is true; with none before, it is false.
        /// </summary>
        internal bool VazioPeloFiltro => FiltroAtivo && ArquivosAntes + FotosAntes > 0 && Arquivos.Count + Fotos.Count == 0;
        internal bool ArquivosEscondidosPeloFiltro => FiltroAtivo && ArquivosAntes > 0 && Arquivos.Count == 0;
        internal bool FotosEscondidasPeloFiltro => FiltroAtivo && FotosAntes > 0 && Fotos.Count == 0;
    }

    internal sealed record ResultadoDoFiltroDePastas(
        IReadOnlyList<GrupoFiltrado> Grupos,
        IReadOnlyList<SecaoDoFiltroDePastas> Opcoes,
        bool MostraBotao,
        string TextoDaLinha,
        bool Ativo,
        bool Parcial)
    {
        /// <summary>
        /// Gives null when no group's device name matches exactly, case included.
        /// </summary>
        internal GrupoFiltrado Grupo(string aparelho) =>
            Grupos.FirstOrDefault(g => string.Equals(g.Aparelho, aparelho, StringComparison.Ordinal));
    }
}
