/*
 * COM-visible contract with one read-write Felder property, which the Summensatz class implements
 * as its default COM interface.
 */
using System.Runtime.InteropServices;

namespace Renlarex.Shared.Elster
{
    [ComVisible(true)]
    [Guid("D8508D6B-7598-4FE0-A254-2C9AF8768535")]
    public interface ISummensatz
    {
        [ComVisible(true)]
        Felder Felder
        {
            get; set;
        }
    }
}
