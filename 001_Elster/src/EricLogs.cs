/*
 * COM-visible collection of EricLog entries, keyed by consecutive numbers in string form.
 */
namespace Renlarex.Shared.Elster
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Sammlung von Eingabesätzen
    /// </summary>
    [Guid("0A558A93-5C6E-4B24-9DAE-369EC0DD900F")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(IEricLogs))]
    public class EricLogs : ListEricLogs<string, EricLog>, IEricLogs
    {
        public EricLogs() : base()
        {
        }

        /// <summary>
        /// Appends a message under key Count+1, and the indexer creates the entry. Example: with
        /// two entries the key is "3", stored internally as "3_1". Returns false for null or empty
        /// text.
        /// </summary>
        public Boolean Add(String ericLogMessage)
        {
            Boolean retVal = false;
            if (!String.IsNullOrEmpty(ericLogMessage))
            {
                String key = Convert.ToString(this.Count + 1);
                this[key].Felder["Message"].Wert = ericLogMessage;
                retVal = true;
            }
            return retVal;
        }
    }
}
