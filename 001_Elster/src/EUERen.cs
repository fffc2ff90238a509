/*
 * COM-visible keyed collection of EUER records. Entries are created on first access through the
 * ListEUERen indexers, and COM sees it only via IEUERen.
 */
namespace Renlarex.Shared.Elster
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// Sammlung von Eingabesätzen
    /// </summary>
    [Guid("92C58560-4A26-4234-A605-3A9F75CC6E3C")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(IEUERen))]
    public class EUERen : ListEUERen<string, EUER>, IEUERen
    {
        public EUERen() : base()
        {
        }
    }
}
