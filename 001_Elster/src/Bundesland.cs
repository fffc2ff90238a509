/*
 * Holds a state's Finanzaemter collection, which the constructor creates so that a new instance is
 * ready for Bundeslaender to fill.
 */
using System;
using System.Runtime.InteropServices;

namespace Renlarex.Shared.Elster
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(IBundesland))]
    [Guid("1DE7F644-5CD9-40C4-834D-4AA05CA7A26F")]
    public class Bundesland : IBundesland
    {
        public Bundesland()
        {
            this.Finanzaemter = new Finanzaemter();
        }

        public Finanzaemter Finanzaemter { get; set; }
    }
}
