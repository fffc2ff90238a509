/*
 * Holds one Felder container per instance. The constructor creates it, the Felder property can
 * replace it, and the class is hidden from COM.
 */
namespace Renlarex.Shared.Elster
{
    using System.Runtime.InteropServices;

    /// <summary>
	/// Summary Kommentar für Bereitstellung
	/// </summary>
    [ComVisible(false)]
    public class Bereitstellung : IBereitstellung
    {
		private Felder _felder;

		public Bereitstellung()
		{
			_felder = new Felder();
		}

		public Felder Felder
		{
			get  
			{
				return _felder;
			}
			set 
			{
			    _felder = value;
			}
		}
	}
}
