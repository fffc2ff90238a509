/*
 * Fills a Finanzamt's fields from the XML returned by EricHoleFinanzamtsdaten, streaming through
 * the document and writing each non-blank text node, trimmed, into the field named after its
 * enclosing element; the result is true once any field was set.
 */
using System;
using System.IO;
using System.Xml;
using System.Runtime.InteropServices;

namespace Renlarex.Shared.Elster
{
    /// <summary>
    /// Liest die Antwort von EricHoleFinanzamtsdaten in die Felder eines Finanzamts:
    /// je Element mit Text ein Feld mit dem Elementnamen (z.B. Name, BuFaNummer, Strasse, PLZ, Ort, Telefon).
    /// </summary>
    [ComVisible(false)]
    public class EricHoleFinanzamtsdatenParser
    {
        public bool Parse(ref string xmlString, ref Finanzamt finanzamt)
        {
            bool lReturn = false;
            // Missing input or a missing target returns false before any parsing.
            if (string.IsNullOrEmpty(xmlString) || finanzamt == null)
            {
                return false;
            }

            XmlReaderSettings settings = new XmlReaderSettings();
            settings.IgnoreComments = true;
            settings.IgnoreProcessingInstructions = true;
            settings.IgnoreWhitespace = true;
            try
            {
                using (XmlReader reader = XmlReader.Create(new StringReader(xmlString), settings))
                {
                    string lNodeName = string.Empty;
                    while (reader.Read())
                    {
                        switch (reader.NodeType)
                        {
                            case XmlNodeType.Element:
                                // A nested start element replaces the remembered name, so text is
                                // matched to the innermost element.
                                lNodeName = reader.LocalName;
                                break;
                            case XmlNodeType.Text:
                                if (!string.IsNullOrEmpty(lNodeName) && !string.IsNullOrWhiteSpace(reader.Value))
                                {
                                    finanzamt.Felder[lNodeName].Wert = reader.Value.Trim();
                                    lReturn = true;
                                }
                                break;
                            case XmlNodeType.EndElement:
                                // Cleared on each end element, so in <A><B>x</B>y</A> the y is not
                                // written to A.
                                lNodeName = string.Empty;
                                break;
                        }
                    }
                }
            }
            catch (XmlException ex)
            {
                // Malformed XML stops reading but keeps fields already set, so true can come back
                // for a partly read document.
                TraceLog.Debug("EricHoleFinanzamtsdatenParser.Parse() " + ex.Message);
            }
            return lReturn;
        }
    }
}
