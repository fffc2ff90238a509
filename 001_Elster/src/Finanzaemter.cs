/*
 * Collects the tax offices of one federal state as a string-keyed, COM-exposed list of Finanzamt
 * entries.
 */
using System;
using System.Runtime.InteropServices;

namespace Renlarex.Shared.Elster
{
    /// <summary>
    /// Auflistung der Finanzaemter eines Bundeslandes.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(IFinanzaemter))]
    [Guid("6641AA00-8AA4-4A87-8614-2F80CA0BE1FD")]
    public class Finanzaemter : ListFinanzaemter<string, Finanzamt>, IFinanzaemter
    {
        public Finanzaemter()
        {
        }

        /// <summary>
        /// Plain settable text that is not checked against the entries.
        /// </summary>
        public string Bundesland { get; set; }
    }
}
