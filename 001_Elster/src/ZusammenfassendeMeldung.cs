/*
 * Wraps a Felder collection, created once in the constructor and exposed read-only, and publishes
 * it to COM only through IZusammenfassendeMeldung.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Renlarex.Shared.Elster
{
	[ClassInterface(ClassInterfaceType.None)]
	[ComDefaultInterface(typeof(IZusammenfassendeMeldung))]
	[ComVisible(true)]
	[Guid("E17BACCB-A80F-471F-A190-F03B099415AB")]
	public class ZusammenfassendeMeldung : IZusammenfassendeMeldung
	{
		private Felder _felder;

		public Felder Felder
		{
			get
			{
				return _felder;
			}
		}

		public ZusammenfassendeMeldung()
		{
			_felder = new Felder();
		}
	}
}
