/*
 * Defines a string-keyed, COM-exposed collection of wage tax certificates on the generic base
 * ListNutzdatenBloecke, together with its entry type LStB. Each LStB creates its Felder collection
 * once in the constructor and offers it through a getter only, so the collection is never null and
 * fields go into that one instance.
 */
using System;
using System.Runtime.InteropServices;

namespace Renlarex.Shared.Elster
{
    /// <summary>
    /// Auflistung der Lohnsteuerbescheinigungen (generische Auflistung aus ListNutzdatenBloecke).
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(ILStBen))]
    [Guid("5A70DA58-8459-422F-917C-623BE76A1E3D")]
    public class LStBen : ListNutzdatenBloecke<string, LStB>, ILStBen
    {
        public LStBen()
        {
        }
    }

    /// <summary>
    /// Lohnsteuerbescheinigung.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(ILStB))]
    [Guid("D8BD4D71-5C11-44B2-91E3-43E2535DE2E1")]
    public class LStB : ILStB
    {
        private Felder _felder;

        public LStB()
        {
            _felder = new Felder();
        }

        public Felder Felder
        {
            get { return _felder; }
        }
    }
}
