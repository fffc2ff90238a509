/*
 * COM-visible log entry holding one Felder container, created in the constructor and replaceable
 * through the Felder property. EricLogs.Add writes the message into its "Message" field.
 */
using System.Runtime.InteropServices;

namespace Renlarex.Shared.Elster
{
	/// <summary>
	/// Summary Kommentar für EricLog
	/// </summary>
	[Guid("A2825918-7E56-40F6-BAC1-A35717221E64")]
	[ComVisible(true)]
	[ClassInterface(ClassInterfaceType.None)]
	[ComDefaultInterface(typeof(IEricLog))]
	public class EricLog : IEricLog
	{
		private Felder _felder;

		public EricLog()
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
