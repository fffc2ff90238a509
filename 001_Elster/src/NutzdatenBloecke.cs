/*
 * Defines the string-keyed, COM-exposed collection of NutzdatenBlock entries for the data part on
 * ListNutzdatenBloecke, the same generic base that LStBen and LStBStorni use.
 */
using System;
using System.Runtime.InteropServices;

namespace Renlarex.Shared.Elster
{
    /// <summary>
    /// Auflistung der Nutzdatenbloecke des Datenteils.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(INutzdatenBloecke))]
    [Guid("24EC4B35-FB2A-4479-93CA-EA5B14A56BCA")]
    public class NutzdatenBloecke : ListNutzdatenBloecke<string, NutzdatenBlock>, INutzdatenBloecke
    {
        public NutzdatenBloecke()
        {
        }
    }
}
