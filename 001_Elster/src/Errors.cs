/*
 * Collects errors and warnings as numbered entries in the inherited keyed list, and each entry
 * keeps its details in the named values of its Felder. A new entry is addressed with the current
 * Count plus one as its key, so the keys run "1", "2", and so on. An exception is reduced to its
 * message text and stored with code -1. A code and message pair can take its text from the
 * assembly's resources instead. The nine-argument form records a structured error with indexed
 * fields. Additions with empty text store nothing and return false, and each stored entry is also
 * passed to TraceLog.
 */
using System;
using System.Linq;
using System.Resources;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace Renlarex.Shared.Elster
{
	/// <summary>
	/// Auflistung der Fehler und Warnungen
	/// </summary>
	[ComVisible(true)]
	[ClassInterface(ClassInterfaceType.None)]
	[ComDefaultInterface(typeof(IErrors))]
	[Guid("217007C2-5CB8-427A-994D-3623EB0ED094")]
	public class Errors : ListErrors<string, Error>, IErrors
    {
        public Errors()
        {
        }

        /// <summary>
        /// Returns false for a null exception. Otherwise it stores the text from
        /// CommonMethods.GetExceptionMessage with code -1 and no resource id, and returns that
        /// Add's result, which is false when the text is empty.
        /// </summary>
        public bool Add(Exception ex)
        {
            bool returnValue = false;
            string message = string.Empty;

            if (ex != null)
            {
                CommonMethods cm = new CommonMethods();

                message = cm.GetExceptionMessage(ex);
                returnValue = Add(-1, message,null);
            }

            return returnValue;
        }

        public bool Add(int code, string message, string resourceId)
        {
            bool returnValue = false;

            // A non-empty resource id replaces the passed message with the string of that name.
            // The string is looked up under Properties.Resources in the namespace and assembly of
            // the runtime type. A lookup that yields null leaves nothing to store.
            if (!string.IsNullOrEmpty(resourceId))
            {
                Assembly assembly = this.GetType().Assembly;
                message = new ResourceManager(GetType().Namespace + ".Properties.Resources", assembly).GetString(resourceId);
            }

            if (!string.IsNullOrEmpty(message))
            {
                // Example: with 2 entries the new one is read under key "3", which the base list
                // stores as "3_1" and creates on this first access.
                string index = Convert.ToString(this.Count + 1);
                base[index].Felder["Code"].Wert = code.ToString();
                base[index].Felder["Message"].Wert = message;

                // Only entries that were actually stored are traced, with the code converted to
                // text.
                TraceLog.Error(code.ToString(), message);

                returnValue = true;
            }

            return returnValue;
        }

        public bool Add(string id, string fk, string usb, string mzi, string vd, string rid, string eid, string text, int fieldCount)
        {
            bool returnValue = false;

            if (text != null && text.Length > 0)
            {
                string index = Convert.ToString(this.Count + 1);
                // fieldCount is passed as the index of every field, so several errors can share
                // one entry shape at different field positions.
                base[index].Felder["Id", fieldCount].Wert = id;
                base[index].Felder["FK", fieldCount].Wert = fk;
                base[index].Felder["USB", fieldCount].Wert = usb;
                base[index].Felder["MZI", fieldCount].Wert = mzi;
                base[index].Felder["VD", fieldCount].Wert = vd;
                // PK has no parameter and is always stored as an empty string, as it also appears
                // in the trace text.
                base[index].Felder["PK", fieldCount].Wert = string.Empty;
                base[index].Felder["RId", fieldCount].Wert = rid;
                base[index].Felder["EId", fieldCount].Wert = eid;
                base[index].Felder["Text", fieldCount].Wert = text;

                TraceLog.Debug($"id: {id},\r\nfk: {fk},\r\nusb: {usb},\r\nmzi: {mzi},\r\nvd: {vd},\r\npk: {""},\r\nrid: {rid},\r\neid: {eid},\r\ntext: {text}");

                returnValue = true;
            }

            return returnValue;
        }
    }
}
