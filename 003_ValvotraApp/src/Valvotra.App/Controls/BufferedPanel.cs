/*
 * Panel that enables double buffering on construction, so repaints draw off-screen, reducing
 * flicker.
 */
using System.Windows.Forms;

namespace Valvotra.App.Controls;

internal sealed class BufferedPanel : Panel
{
    internal BufferedPanel()
    {
        DoubleBuffered = true;
    }
}
