/*
 * Defines the string-keyed, COM-exposed collection of Feld entries that the element classes here
 * use for their data; all behaviour comes from the generic base.
 */
using System;
using System.Runtime.InteropServices;

namespace Renlarex.Shared.Elster
{
    /// <summary>
    /// Auflistung der Felder eines Elements.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(IFelder))]
    [Guid("9C38A26E-A3C2-488A-9573-75D462E974F2")]
    public class Felder : ListFelder<string, Feld>, IFelder
    {
        public Felder()
        {
        }
    }
}
