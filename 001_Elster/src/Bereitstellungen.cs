/*
 * Keyed collection of Bereitstellung objects. It reuses the get-or-create dictionary behaviour of
 * ListBereitstellungen and is hidden from COM.
 */
namespace Renlarex.Shared.Elster
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// Sammlung von Bereitstellungen
    /// </summary>
    [ComVisible(false)]
    public class Bereitstellungen : ListBereitstellungen<string, Bereitstellung>, IBereitstellungen
    {
        public Bereitstellungen() : base()
        {
        }
    }
}
