/*
 * Defines a string-keyed, COM-exposed collection of wage tax certificate cancellations on the same
 * generic base as NutzdatenBloecke, together with its entry type LStBStorno. Each entry keeps its
 * data in a Felder collection that it creates itself and exposes read-only, so callers fill that
 * one instance in place and never swap it out.
 */
using System;
using System.Runtime.InteropServices;

namespace Renlarex.Shared.Elster
{
    /// <summary>
    /// Auflistung der Stornierungen von Lohnsteuerbescheinigungen (generische Auflistung aus ListNutzdatenBloecke).
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(ILStBStorni))]
    [Guid("C98572DF-E4A0-42AE-A1A3-2051BB3ECA83")]
    public class LStBStorni : ListNutzdatenBloecke<string, LStBStorno>, ILStBStorni
    {
        public LStBStorni()
        {
        }
    }

    /// <summary>
    /// Stornierung einer Lohnsteuerbescheinigung.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(ILStBStorno))]
    [Guid("C81558F5-26EA-43CD-9585-8FE4F082F22B")]
    public class LStBStorno : ILStBStorno
    {
        private Felder _felder;

        public LStBStorno()
        {
            _felder = new Felder();
        }

        public Felder Felder
        {
            get { return _felder; }
        }
    }
}
