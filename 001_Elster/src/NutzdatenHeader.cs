/*
 * Carries the header fields of a payload block in one Felder collection. The collection is created
 * in the constructor and never replaced, so callers read and write header values through the
 * instance that Felder returns.
 */
using System;
using System.Runtime.InteropServices;

namespace Renlarex.Shared.Elster
{
	/// <summary>
	/// Nutzdaten-Header bei Rückgabewerten des letzten Elster-Aufrufes.
	/// </summary>
	[ComVisible(true)]
	[ComDefaultInterface(typeof(INutzdatenHeader))]
	[Guid("52E3DBA8-CC72-4E0D-BC5D-1D2EEB1C0D36")]
	public class NutzdatenHeader : INutzdatenHeader
    {
        private Felder _felder;

        public NutzdatenHeader()
        {
            _felder = new Felder();
        }

        public Felder Felder
        {
            get
            {
                return _felder;
            }
        }
    }
}
