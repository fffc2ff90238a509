/*
 * Reads an XML string with a forward-only XmlReader and writes element text and attribute values
 * into the ElsterLib object assigned through the Elster property. A StringStack mirrors the
 * current element path: Parse pushes each start tag and pops on end tags and on self-closing
 * elements. The handlers inspect the top entries of that stack to decide which header or data
 * block a value belongs to. Element names that occur in several places get dotted prefixes so they
 * map to distinct field keys. Elster must be set before Parse; otherwise nothing is stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;

namespace Renlarex.Shared.Elster
{
    internal class EUER_Parser
    {
        /// <summary>
        /// Element names on the current path; the handlers read Peek(0) as the current element and
        /// Peek(1), Peek(2), Peek(3) as its ancestors.
        /// </summary>
        private StringStack _stack;
        /// <summary>
        /// Number of Nutzdatenblock start tags seen so far, used as the index in
        /// NutzdatenBloecke["1", n]. It is set to 1 when a DatenTeil element closes.
        /// </summary>
        private int _nutzdatenBloeckeCount;
        /// <summary>
        /// Running index for Info entries under Zusatz. It starts at 1, is advanced after each
        /// stored Info value, and returns to 1 when a Zusatz element closes.
        /// </summary>
        private int _infoCount;
        /// <summary>
        /// Running index for ElsterInfo entries under Zusatz, with the same start, advance and
        /// reset rules as _infoCount.
        /// </summary>
        private int _elsterInfoCount;
        /// <summary>
        /// Parse sets it to 1, and every Nutzdaten text value is written to EUERen["1", this index]
        /// of the current block.
        /// </summary>
        private int _euerenCount;
        /// <summary>
        /// Index for attribute values inside Jahressteuererklaerung or E77. It is the current Feld
        /// number for Feld elements and 1 for any other element.
        /// </summary>
        private int _topElementCount;
        /// <summary>
        /// Count of Feld start tags, so the attributes of the nth Feld land in Felder["Feld", n].
        /// Example: the third &lt;Feld&gt; raises it to 3.
        /// </summary>
        private int _feldCount;
        private string _decimalSeparator = String.Empty;
        private string _thousanderSeparator = String.Empty;
        /// <summary>
        /// Target object for all parsed values; while it is null, every handler skips storing.
        /// </summary>
        private ElsterLib _elster;

        public EUER_Parser()
        {
        }

        /// <summary>
        /// Returns whatever the handler for the last attribute, text node or end tag returned. A
        /// document whose last node is an end tag therefore yields true. Counters and the stack are
        /// rebuilt on every call.
        /// </summary>
        public Boolean Parse(String xmlString)
        {
            Boolean isParsed = false;

            XmlReaderSettings xrs = new XmlReaderSettings();
            xrs.IgnoreComments = true;
            xrs.IgnoreProcessingInstructions = true;
            xrs.IgnoreWhitespace = true;
            // The switch acts only on Element, Text and EndElement nodes; any other node type that
            // still arrives passes without effect.
            XmlReader xr = XmlReader.Create(new StringReader(xmlString), xrs);
            if (xr != null)
            {
                // Initialisieren
                _stack = new StringStack();
                // _nutzdatenBloeckeCount starts at 0 because the first Nutzdatenblock start tag
                // raises it to 1 before that block's header values are stored.
                _nutzdatenBloeckeCount = 0;
                _infoCount = 1;
                _elsterInfoCount = 1;
                _euerenCount = 1;
                _feldCount = 0;
                // Name of the most recent start tag; each Text node is attributed to it.
                String name = String.Empty;
                //Xml datei einlesen; das Ende der Datei durch !r.EOF erkennen
                while (xr.Read())
                {
                    XmlNodeType nType = xr.NodeType;
                    switch (nType)
                    {
                        // Start eines Elements: 
                        // "<xyz>" or "<xyz att='a' >" or "<xyz att='a' />"
                        case XmlNodeType.Element:
                            name = xr.Name;
                            // es kann mehr als einen Nutzdatenblock geben, dann muss die Counter erhöht werden
                            if (name == "Nutzdatenblock")
                            {
                                // Each new block moves all later header and data values to the
                                // next NutzdatenBloecke index.
                                _nutzdatenBloeckeCount++;
                            }
                            // Felder können automatisch indiziert werden
                            if (name == "Feld")
                            {
                                // Counted before the attributes are read, so those attributes
                                // already use the new Feld number.
                                _feldCount++;
                            }
                            // Pushed before the attributes are handled, so HandleAttribute sees
                            // the owning element as Peek(0).
                            _stack.Push(name);

                            for (int i = 0; i < xr.AttributeCount; i++)
                            {
                                xr.MoveToAttribute(i);
                                isParsed = HandleAttribute(xr.Name, xr.Value);
                            }
                            // Moves the reader from the last attribute back to the element so that
                            // IsEmptyElement reports on the element itself.
                            xr.MoveToElement();
                            // A self-closing tag produces no EndElement node, so its name is
                            // popped here to keep the stack matched to the path.
                            if (xr.IsEmptyElement) _stack.Pop();
                            break;
                        // Inhalt des Textknotens
                        case XmlNodeType.Text:
                            // Text is stored under the name of the last start tag. If text follows
                            // a closed child element, that name is the child's, not the parent's.
                            isParsed = HandleStartElement(name, xr.Value);
                            break;
                        // Ende (sofern gesetzt) eines Nicht-Kindknotens
                        case XmlNodeType.EndElement:
                            // HandleEndElement pops the stack, so the pop stays paired with the
                            // push made for the same element.
                            isParsed = HandleEndElement();
                            break;
                    }
                }
                xr.Close();
            }
            return isParsed;
        }

        /// <summary>
        /// Stores an attribute value as property elementName of a field chosen by the current
        /// element. The checks run in this order: TransferHeader, Empfaenger directly under
        /// TransferHeader, NutzdatenHeader, any other Empfaenger, then anything below
        /// Jahressteuererklaerung or E77. Empty values are skipped, and the method always returns
        /// true.
        /// </summary>
        private Boolean HandleAttribute(String elementName, String elementValue)
        {
            if (_elster != null && !String.IsNullOrEmpty(elementValue))
            {
                string peek0 = _stack.Peek(0);
                if (peek0 == "TransferHeader")
                {
                    _elster.TransferHeader.Felder["TransferHeader"].Eigenschaften[elementName].Wert = elementValue;
                }
                else if (peek0 == "Empfaenger" && _stack.Peek(1) == "TransferHeader")
                {
                    _elster.TransferHeader.Felder["Empfaenger"].Eigenschaften[elementName].Wert = elementValue;
                }
                else if (peek0 == "NutzdatenHeader")
                {
                    _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBloeckeCount].NutzdatenHeader.Felder["NutzdatenHeader"].Eigenschaften[elementName].Wert = elementValue;
                }
                else if (peek0 == "Empfaenger")
                {
                    // Reached only for an Empfaenger not directly under TransferHeader, because
                    // the earlier branch takes that case first. Its value goes into the current
                    // block's NutzdatenHeader.
                    _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBloeckeCount].NutzdatenHeader.Felder["Empfaenger"].Eigenschaften[elementName].Wert = elementValue;
                }
                else if (_stack.Contains("Jahressteuererklaerung") || _stack.Contains("E77"))
                {
                    if (peek0 == "Feld")
                    {
                        // Example: an attribute on the second <Feld> goes to Felder["Feld", 2].
                        _topElementCount = _feldCount;
                    }
                    else
                    {
                        // Non-Feld elements always use index 1.
                        _topElementCount = 1;
                    }
                    // EUERen["1"] resolves to the internal key "1_1", the same entry that
                    // HandleNutzdaten reaches with EUERen["1", 1].
                    _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBloeckeCount].Nutzdaten.EUERen["1"].Felder[peek0, _topElementCount].Eigenschaften[elementName].Wert = elementValue;
                }
            }
            return true;
        }

        /// <summary>
        /// Runs before the pop, so Peek(0) is still the element being closed.
        /// </summary>
        private Boolean HandleEndElement()
        {
            string peek0 = _stack.Peek(0);
            if (peek0 == "Zusatz")
            {
                // Closing Zusatz restarts the Info and ElsterInfo numbering, so the next Zusatz
                // begins again at index 1.
                _infoCount = 1;
                _elsterInfoCount = 1;
            }
            else if (peek0 == "DatenTeil")
            {
                // After DatenTeil closes, any later block-level value addresses block 1.
                _nutzdatenBloeckeCount = 1;
            }
            _stack.Pop();
            return true;
        }

        /// <summary>
        /// Routes a text value by its ancestors: TransferHeader without NutzdatenHeader or
        /// Nutzdaten, NutzdatenHeader without Nutzdaten, or anything under Nutzdaten. The three
        /// tests exclude each other, so at most one handler runs. The method returns false when
        /// none applies, the value is empty or Elster is unset.
        /// </summary>
        private Boolean HandleStartElement(String elementName, String elementValue)
        {
            Boolean isParsed = false;
            if (_elster != null && !String.IsNullOrEmpty(elementValue))
            {
                if (_stack.Contains("TransferHeader") && !_stack.Contains("NutzdatenHeader") && !_stack.Contains("Nutzdaten"))
                {
                    isParsed = HandleTransferHeader(elementName, elementValue);
                }
                if (_stack.Contains("NutzdatenHeader") && !_stack.Contains("Nutzdaten"))
                {
                    isParsed = HandleNutzdatenHeader(elementName, elementValue);
                }
                if (_stack.Contains("Nutzdaten"))
                {
                    isParsed = HandleNutzdaten(elementName, elementValue);
                }
            }
            return isParsed;
        }

        /// <summary>
        /// Stores a TransferHeader text value in TransferHeader.Felder, first prefixing names that
        /// occur more than once in the header. Example: Code under Rueckgabe/RC/TransferHeader
        /// becomes "Rueckgabe.Code", and Code under Stack/RC/TransferHeader becomes "Stack.Code".
        /// </summary>
        private Boolean HandleTransferHeader(String elementName, String elementValue)
        {
            Boolean isParsed = false;
            if (_elster != null && !String.IsNullOrEmpty(elementValue))
            {
                // doppelte Namen in TransferHeader korrigieren
                if ((_stack.Peek(0) == "Verschluesselung" || _stack.Peek(0) == "Kompression" || _stack.Peek(0) == "TransportSchluessel") &&
                    _stack.Peek(1) == "Datei")
                {
                    // Example: a Kompression element inside Datei is stored as
                    // "Datei.Kompression".
                    elementName = "Datei." + elementName;
                }
                if ((_stack.Peek(0) == "Code" || _stack.Peek(0) == "Text") &&
                    _stack.Peek(1) == "Rueckgabe" &&
                    _stack.Peek(2) == "RC" &&
                    _stack.Peek(3) == "TransferHeader")
                {
                    elementName = "Rueckgabe." + elementName;
                }
                if ((_stack.Peek(0) == "Code" || _stack.Peek(0) == "Text") &&
                    _stack.Peek(1) == "Stack" &&
                    _stack.Peek(2) == "RC" &&
                    _stack.Peek(3) == "TransferHeader")
                {
                    elementName = "Stack." + elementName;
                }
                if (_stack.Peek(0) == "Ziel" && _stack.Peek(1) == "Empfaenger")
                {
                    // Example: Ziel under Empfaenger is stored as "Empfaenger.Ziel".
                    elementName = "Empfaenger." + elementName;
                }

                // Zusatz liegt im TransferHeader ausserhalb Nutzdaten
                if (_stack.Peek(1) == "Zusatz")
                {
                    // Inside Zusatz, repeated Info or ElsterInfo elements get consecutive indexes.
                    // Any other Zusatz child is not stored but still reports true.
                    string zusatzKey = _stack.Peek(0).ToString();
                    if (zusatzKey == "Info")
                    {
                        // Post-increment: the first Info uses index 1 and the next uses 2.
                        _elster.TransferHeader.Felder[elementName, _infoCount++].Wert = elementValue;
                    }
                    else if (zusatzKey == "ElsterInfo")
                    {
                        _elster.TransferHeader.Felder[elementName, _elsterInfoCount++].Wert = elementValue;
                    }
                }
                else
                {
                    // Every value outside Zusatz is keyed by its (possibly prefixed) name alone.
                    _elster.TransferHeader.Felder[elementName].Wert = elementValue;
                }
                isParsed = true;
            }
            return isParsed;
        }

        /// <summary>
        /// Applies the same scheme to the current block's NutzdatenHeader. Any child of Rueckgabe
        /// or Stack under RC, and any child of Hersteller, gets a prefix. Zusatz Info/ElsterInfo
        /// entries get running indexes, and everything else is stored by name in
        /// NutzdatenBloecke["1", current block].
        /// </summary>
        private Boolean HandleNutzdatenHeader(String elementName, String elementValue)
        {
            Boolean isParsed = false;
            if (_elster != null && !String.IsNullOrEmpty(elementValue))
            {
                // doppelte Namen in NutzdatenHeader korrigieren
                if (_stack.Peek(1) == "Rueckgabe" &&
                    _stack.Peek(2) == "RC" &&
                    _stack.Peek(3) == "NutzdatenHeader")
                {
                    elementName = "Rueckgabe." + elementName;
                }
                else if (_stack.Peek(1) == "Stack" &&
                    _stack.Peek(2) == "RC" &&
                    _stack.Peek(3) == "NutzdatenHeader")
                {
                    elementName = "Stack." + elementName;
                }
                else if (_stack.Peek(1) == "Hersteller" &&
                    _stack.Peek(2) == "NutzdatenHeader")
                {
                    elementName = "Hersteller." + elementName;
                }
                // Zusatz liegt im NutzdatenHeader
                if (_stack.Peek(1) == "Zusatz")
                {
                    string zusatzKey = _stack.Peek(0).ToString();
                    if (zusatzKey == "Info")
                    {
                        // The Info and ElsterInfo counters are shared with the TransferHeader's
                        // Zusatz; only a closing Zusatz resets them.
                        _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBloeckeCount].NutzdatenHeader.Felder[elementName, _infoCount++].Wert = elementValue;
                    }
                    else if (zusatzKey == "ElsterInfo")
                    {
                        _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBloeckeCount].NutzdatenHeader.Felder[elementName, _elsterInfoCount++].Wert = elementValue;
                    }
                }
                else
                {
                    _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBloeckeCount].NutzdatenHeader.Felder[elementName].Wert = elementValue;
                }
                isParsed = true;
            }
            return isParsed;
        }

        /// <summary>
        /// Stores a text value from the Nutzdaten section in the Felder of EUERen["1",
        /// _euerenCount] of the current block. Vorsatz and Rueckuebermittlung children are renamed
        /// first. Example: AbsName under the Vorsatz of Jahressteuererklaerung becomes
        /// "Absender.Name", while under the Vorsatz of E77 it becomes "Vorsatz.AbsName".
        /// </summary>
        private Boolean HandleNutzdaten(String elementName, String elementValue)
        {
            Boolean isParsed = false;
            if (_elster != null && !String.IsNullOrEmpty(elementValue))
            {
                // doppelte Namen in Nutzdaten korrigieren
                if (_stack.Peek(1) == "Vorsatz" &&
                    _stack.Peek(2) == "Jahressteuererklaerung")
                {
                    if (elementName == "ArtRueckuebermittlung")
                    {
                        elementName = "Rueckuebermittlung.Art";
                    }
                    if (elementName == "SchluesselRueckuebermittlung")
                    {
                        elementName = "Rueckuebermittlung.Schluessel";
                    }
                    if (elementName == "AdresseRueckuebermittlung")
                    {
                        elementName = "Rueckuebermittlung.Adresse";
                    }
                    if (elementName == "AbsName")
                    {
                        elementName = "Absender.Name";
                    }
                    if (elementName == "AbsStr")
                    {
                        elementName = "Absender.Str";
                    }
                    if (elementName == "AbsPlz")
                    {
                        elementName = "Absender.Plz";
                    }
                    if (elementName == "AbsOrt")
                    {
                        elementName = "Absender.Ort";
                    }
                }
                if (_stack.Peek(1) == "Vorsatz" &&
                    _stack.Peek(2) == "E77")
                {
                    if (elementName == "Unterfallart")
                    {
                        elementName = "Vorsatz.Unterfallart";
                    }
                    if (elementName == "Vorgang")
                    {
                        elementName = "Vorsatz.Vorgang";
                    }
                    if (elementName == "StNr")
                    {
                        elementName = "Vorsatz.StNr";
                    }
                    if (elementName == "Ordnungsbegriff")
                    {
                        elementName = "Vorsatz.Ordnungsbegriff";
                    }
                    if (elementName == "ID")
                    {
                        elementName = "Vorsatz.ID";
                    }
                    if (elementName == "IDEhefrau")
                    {
                        elementName = "Vorsatz.IDEhefrau";
                    }
                    if (elementName == "Zeitraum")
                    {
                        elementName = "Vorsatz.Zeitraum";
                    }
                    if (elementName == "AbsName")
                    {
                        elementName = "Vorsatz.AbsName";
                    }
                    if (elementName == "AbsStr")
                    {
                        elementName = "Vorsatz.AbsStr";
                    }
                    if (elementName == "AbsPlz")
                    {
                        elementName = "Vorsatz.AbsPlz";
                    }
                    if (elementName == "AbsOrt")
                    {
                        elementName = "Vorsatz.AbsOrt";
                    }
                    if (elementName == "Copyright")
                    {
                        elementName = "Vorsatz.Copyright";
                    }
                    if (elementName == "OrdNrArt")
                    {
                        elementName = "Vorsatz.OrdNrArt";
                    }
                }
                // Handles children of Rueckuebermittlung one level deeper. The Vorsatz checks
                // above only match direct Vorsatz children, so they never rename these.
                if (_stack.Peek(1) == "Rueckuebermittlung" &&
                    _stack.Peek(2) == "Vorsatz" &&
                    _stack.Peek(3) == "E77")
                {
                    if (elementName == "Bescheid")
                    {
                        elementName = "Rueckuebermittlung.Bescheid";
                    }
                    if (elementName == "ArtRueckuebermittlung")
                    {
                        elementName = "Rueckuebermittlung.ArtRueckuebermittlung";
                    }
                    if (elementName == "SchluesselRueckuebermittlung")
                    {
                        elementName = "Rueckuebermittlung.SchluesselRueckuebermittlung";
                    }
                    if (elementName == "AdresseRueckuebermittlung")
                    {
                        elementName = "Rueckuebermittlung.AdresseRueckuebermittlung";
                    }
                }
                // Text values are keyed by name alone, whereas attribute values are keyed by name
                // plus the Feld count.
                _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBloeckeCount].Nutzdaten.EUERen["1", _euerenCount].Felder[elementName].Wert = elementValue;
                isParsed = true;
            }
            return isParsed;
        }

        /// <summary>
        /// Must be assigned before Parse; with null, every handler skips storing.
        /// </summary>
        public ElsterLib Elster
        {
            get { return _elster; }
            set { _elster = value; }
        }
    }
}
