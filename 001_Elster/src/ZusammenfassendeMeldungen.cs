/*
 * Holds the summary reports as a COM-visible list keyed by string. All list behaviour comes from
 * the generic base class, and the public parameterless constructor lets COM clients create
 * instances.
 */
using System;
using System.Runtime.InteropServices;

namespace Renlarex.Shared.Elster
{
    /// <summary>
    /// Auflistung der Zusammenfassenden Meldungen.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(IZusammenfassendeMeldungen))]
    [Guid("337B34B6-2554-48A1-9BDC-B5673AB1BDCC")]
    public class ZusammenfassendeMeldungen : ListZusammenfassendeMeldungen<string, ZusammenfassendeMeldung>, IZusammenfassendeMeldungen
    {
        public ZusammenfassendeMeldungen()
        {
        }
    }
}
