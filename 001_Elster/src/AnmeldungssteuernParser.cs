/*
 * Walks an XML string with a forward-only XmlReader and copies its text and attribute values into
 * the ElsterLib model set in Elster. A stack of open element names gives every value its context.
 * Which of TransferHeader, NutzdatenHeader or Nutzdaten is open picks the handler, and the nearest
 * ancestors pick a prefix for the field name. With MasterFile set, header values and attributes
 * are written as they are. With Merge set, Kz fields from further files are added onto the values
 * already stored for the current block. Tax type, year, period, tax number and Kz86 are kept in
 * properties for the caller to compare after Parse returns.
 */
using System;
using System.Xml;
using System.Xml.XPath;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Renlarex.Shared.Elster
{
    [ComVisible(false)]
    public class AnmeldungssteuernParser
    {
        /// <summary>
        /// Names of the open elements; the code reads Peek(0) as the element whose text or
        /// attribute is being handled, and Peek(1), Peek(2), Peek(3) as its parent and further
        /// ancestors.
        /// </summary>
        private StringStack _stack;
        /// <summary>
        /// Index of the current data block in NutzdatenBloecke["1", n]. Parse starts it at 0 and
        /// each nutzdatenblock start tag raises it, so the first block is 1; closing DatenTeil sets
        /// it to 1.
        /// </summary>
        private int _nutzdatenBloeckeCount;
        /// <summary>
        /// Running index for repeated Info entries under a Zusatz element. Each write uses the
        /// value and then increments it, and closing Zusatz resets it to 1; the TransferHeader and
        /// NutzdatenHeader handlers share it.
        /// </summary>
        private int _infoCount;
        /// <summary>
        /// Same numbering as _infoCount, for ElsterInfo entries.
        /// </summary>
        private int _elsterInfoCount;
        /// <summary>
        /// Index of the LStA or UStVA entry inside a block; only Parse assigns it, and always to 1.
        /// </summary>
        private int _taxTypCount;
        ElsterLib _elster;
        /// <summary>
        /// When true, summable Kz values are added to the value already stored instead of being
        /// written as they are.
        /// </summary>
        private bool _merge;
        /// <summary>
        /// Tax year, period, type and number as last read from a document; Dateien compares them
        /// across files.
        /// </summary>
        private string _taxYear;
        private string _taxPeriod;
        private string _taxType;
        private string _taxNumber;
        /// <summary>
        /// Kz86 value after any merging, which Dateien reads for the licence check.
        /// </summary>
        private string _kz86;
        /// <summary>
        /// True for the file whose headers, attributes and plain values go into the model; other
        /// files only contribute summed Kz values.
        /// </summary>
        private bool _masterFile;
        /// <summary>
        /// Only held for the AnzahlLizenzen property; nothing in the parser reads it.
        /// </summary>
        private string _numberOfLicense;

        /// <summary>
        /// Currency separators of the current culture, loaded on first need by
        /// GetCurrencySeperator; empty means not yet loaded.
        /// </summary>
        private string _decimalSeperator = string.Empty;
        private string _thousanderSeperator = string.Empty;

        public AnmeldungssteuernParser() { }

        #region public Methods

        /// <summary>
        /// Returns the result of the last handler call made, so for a document whose root has an
        /// end tag it ends true, because HandleEndElement always returns true; the result says
        /// nothing about earlier values. Malformed XML lets the XmlException thrown by Read escape.
        /// </summary>
        public bool Parse(string xmlString)
        {
            bool lReturn = false;

            // Comments, processing instructions and insignificant whitespace are skipped, so each
            // Text event carries a data value.
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.IgnoreComments = true;
            settings.IgnoreProcessingInstructions = true;
            settings.IgnoreWhitespace = true;
            XmlReader reader = XmlReader.Create(new System.IO.StringReader(xmlString), settings);
            if (reader != null)
            {
                // Initializes the stack for keeping the current xmlString tag.
                _stack = new StringStack();
                // Counters restart on every call, which matters because Dateien.Zusammenfuehren
                // reuses one parser for several files. The block count starts at 0 so that the
                // first nutzdatenblock becomes block 1.
                _nutzdatenBloeckeCount = 0;
                _infoCount = 1;
                _elsterInfoCount = 1;
                _taxTypCount = 1;

                // Name of the most recently started element; text events are credited to it.
                string lNodeName = string.Empty;

                while (reader.Read())
                {
                    XmlNodeType nType = reader.NodeType;
                    switch (nType)
                    {
                        case XmlNodeType.Element: //element
                            lNodeName = reader.Name;
                            // Matched case-insensitively, unlike every other tag comparison in
                            // this class, which are exact.
                            if (lNodeName.ToLower() == "nutzdatenblock")
                            {
                                _nutzdatenBloeckeCount++;
                            }
                            // Pushed before the attributes are read, so HandleAttribute sees this
                            // element as Peek(0).
                            _stack.Push(lNodeName);
                            for (int i = 0; i < reader.AttributeCount; i++)
                            {
                                reader.MoveToAttribute(i);
                                // Each attribute goes to the handler together with the owning
                                // element found on the stack; lReturn keeps only the last
                                // attribute's result.
                                lReturn = HandleAttribute(reader.Name, reader.Value);
                            }
                            // Moves back from the last attribute to the element, so IsEmptyElement
                            // below describes the element itself.
                            reader.MoveToElement();
                            // A self-closing element produces no EndElement event, so it is popped
                            // here to keep the stack matched to the open elements.
                            if (reader.IsEmptyElement) _stack.Pop();
                            break;
                        case XmlNodeType.Text:
                            // Text is paired with the last started element name; for example
                            // <Jahr>X</Jahr> calls HandleStartElement("Jahr", "X").
                            lReturn = HandleStartElement(lNodeName, reader.Value);
                            break;
                        case XmlNodeType.EndElement:
                            // Pops the stack; the stack top, not the name passed, decides what is
                            // reset.
                            lReturn = HandleEndElement(reader.Name);
                            break;
                    }
                }
                reader.Close();
            }
            return lReturn;
        }
        #endregion

        #region private Methods
        /// <summary>
        /// HandleAttribute()
        /// </summary>
        /// <param name="elementName">string</param>
        /// <param name="elementValue">string</param>
        /// <returns>bool</returns>
        private bool HandleAttribute(string elementName, string elementValue)
        {
            // Attributes are stored only in master-file mode, only when non-empty, and only for
            // four owner elements; attributes of other elements are ignored. Example: <Empfaenger
            // id="F"> in the first block sets
            // NutzdatenHeader.Felder["Empfaenger"].Eigenschaften["id"].Wert of
            // NutzdatenBloecke["1", 1] to "F".
            if (_elster != null
                && !string.IsNullOrEmpty(elementValue)
                && _masterFile)
            {
                // Peek(0) is the element that owns the attribute, because Parse pushes it before
                // reading the attributes.
                string lParent = _stack.Peek(0);
                if (lParent == "TransferHeader")
                {
                    _elster.TransferHeader.Felder["TransferHeader"].Eigenschaften[elementName].Wert = elementValue;
                }
                else
                    if (lParent == "NutzdatenHeader")
                    {
                        // NutzdatenHeader and Empfaenger attributes go to the block currently
                        // being read, as counted by the nutzdatenblock start tags.
                        _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBloeckeCount].NutzdatenHeader.Felder["NutzdatenHeader"].Eigenschaften[elementName].Wert = elementValue;
                    }
                    else
                        if (lParent == "Empfaenger")
                        {
                            _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBloeckeCount].NutzdatenHeader.Felder["Empfaenger"].Eigenschaften[elementName].Wert = elementValue;
                        }
                        else
                            if (lParent == "Anmeldungssteuern")
                            {
                                // Anmeldungssteuern attributes go to the first LStA entry of the
                                // current block, whatever the tax type.
                                _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBloeckeCount].Nutzdaten.LStAen["1"].Felder["Anmeldungssteuern"].Eigenschaften[elementName].Wert = elementValue;
                            }
            }
            // Reports success even when nothing was stored.
            return true;
        }

        /// <summary>
        /// HandleEndElement()
        /// </summary>
        /// <param name="elementName">string</param>
        /// <returns>bool</returns>
        private bool HandleEndElement(string elementName)
        {
            // The element being closed is the stack top; the reader's name is not consulted.
            string _current = _stack.Peek(0);
            if (_current == "Zusatz")
            {
                // Closing a Zusatz resets both numberings, so the next Zusatz starts again at Info
                // 1 and ElsterInfo 1.
                _infoCount = 1;
                _elsterInfoCount = 1;
            }
            else if (_current == "DatenTeil")
            {
                // After DatenTeil closes, the block index points back to block 1.
                _nutzdatenBloeckeCount = 1;
            }
            // Each end tag pops one name, matching the push made for its start tag.
            _stack.Pop();
            return true;
        }

        /// <summary>
        /// HandleStartElement()
        /// </summary>
        /// <param name="elementName">string</param>
        /// <param name="elementValue">string</param>
        /// <returns>bool</returns>
        private bool HandleStartElement(string elementName, string elementValue)
        {
            // Receives text content, not start tags. Contains over the whole stack tests which
            // section is open, so depth does not matter. The three tests exclude one another
            // because Nutzdaten is excluded from the first two. Returns false if Elster is unset,
            // if the value is empty, or if the text lies outside all three sections.
            bool lReturn = false;

            if (_elster != null
                && !string.IsNullOrEmpty(elementValue))
            {
                if (_stack.Contains("TransferHeader")
                    && !_stack.Contains("NutzdatenHeader")
                    && !_stack.Contains("Nutzdaten"))
                {
                    lReturn = HandleTransferHeader(elementName, elementValue);
                }

                if (_stack.Contains("NutzdatenHeader")
                    && !_stack.Contains("Nutzdaten"))
                {
                    lReturn = HandleNutzdatenHeader(elementName, elementValue);
                }

                if (_stack.Contains("Nutzdaten"))
                {
                    lReturn = HandleNutzdaten(elementName, elementValue);
                }
            }
            return lReturn;
        }

        /// <summary>
        /// HandleTransferHeader()
        /// </summary>
        /// <param name="elementName">string</param>
        /// <param name="elementValue">string</param>
        /// <returns>bool</returns>
        private bool HandleTransferHeader(string elementName, string elementValue)
        {
            // Gives a TransferHeader value a field name from its ancestors, then stores it.
            // Example: text "0" in TransferHeader/RC/Rueckgabe/Code becomes field
            // "Rueckgabe.Code", and a child of Datei becomes "Datei." plus its name; other
            // children keep their own name.
            bool lReturn = false;
            if (_elster != null
                && !string.IsNullOrEmpty(elementValue))
            {
                // DatenArt is captured as the tax type in every mode, before any master-file
                // check, because HandleNutzdaten needs it to choose LStAen or UStVAen; in master
                // mode it is also stored as a field below.
                if (elementName == "DatenArt")
                {
                    _taxType = elementValue;
                }
                else
                    if (_stack.Peek(1) == "Datei")
                    {
                        elementName = "Datei." + elementName;
                    }
                    else
                        if (_stack.Peek(1) == "Rueckgabe"
                            && _stack.Peek(2) == "RC"
                            && _stack.Peek(3) == "TransferHeader")
                        {
                            elementName = "Rueckgabe." + elementName;
                        }
                        else
                            if (_stack.Peek(1) == "Stack"
                                && _stack.Peek(2) == "RC"
                                && _stack.Peek(3) == "TransferHeader")
                            {
                                elementName = "Stack." + elementName;
                            }

                // Children of Zusatz are numbered. Two Info elements are stored as Felder["Info",
                // 1] and Felder["Info", 2], the counter rising after each write. Only Info and
                // ElsterInfo are stored; other Zusatz children are dropped.
                if (_stack.Peek(1) == "Zusatz"
                    && _masterFile)
                {
                    string _currentTag = _stack.Peek(0);
                    if (_currentTag == "Info")
                    {
                        _elster.TransferHeader.Felder[elementName, _infoCount++].Wert = elementValue;
                    }
                    if (_currentTag == "ElsterInfo")
                    {
                        _elster.TransferHeader.Felder[elementName, _elsterInfoCount++].Wert = elementValue;
                    }
                }
                else
                    if (_masterFile)
                    {
                        // Every other value in master-file mode is written to the field of its
                        // possibly prefixed name.
                        _elster.TransferHeader.Felder[elementName].Wert = elementValue;
                    }
                    else
                        if (elementName == "Datenart")
                        {
                            _taxType = elementValue;
                        }
                // True whenever Elster is set and the value is non-empty, even if nothing was
                // stored.
                lReturn = true;
            }
            return lReturn;
        }

        /// <summary>
        /// HandleNutzdatenHeader()
        /// </summary>
        /// <param name="elementName">string</param>
        /// <param name="elementValue">string</param>
        /// <returns>bool</returns>
        private bool HandleNutzdatenHeader(string elementName, string elementValue)
        {
            // Only in master-file mode, a block's NutzdatenHeader values are written into that
            // block. They are named like the TransferHeader ones: Rueckgabe and Stack prefixes
            // apply under an RC, and a Hersteller prefix applies to direct children of Hersteller.
            // Example: NutzdatenHeader/Hersteller/X becomes field "Hersteller.X" of
            // NutzdatenBloecke["1", n].
            bool lReturn = false;
            if (_elster != null
                && !string.IsNullOrEmpty(elementValue)
                && _masterFile)
            {
                if (_stack.Peek(1) == "Rueckgabe"
                    && _stack.Peek(2) == "RC"
                    && _stack.Peek(3) == "NutzdatenHeader")
                {
                    elementName = "Rueckgabe." + elementName;
                }
                else
                    if (_stack.Peek(1) == "Stack"
                        && _stack.Peek(2) == "RC"
                        && _stack.Peek(3) == "NutzdatenHeader")
                    {
                        elementName = "Stack." + elementName;
                    }
                    else
                        if (_stack.Peek(1) == "Hersteller"
                            && _stack.Peek(2) == "NutzdatenHeader")
                        {
                            elementName = "Hersteller." + elementName;
                        }

                // Zusatz children use the same counters as in the TransferHeader, and those
                // counters reset when a Zusatz closes.
                if (_stack.Peek(1) == "Zusatz")
                {
                    string _currentTag = _stack.Peek(0);
                    if (_currentTag == "Info")
                    {
                        _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBloeckeCount].NutzdatenHeader.Felder[elementName, _infoCount++].Wert = elementValue;
                    }
                    if (_currentTag == "ElsterInfo")
                    {
                        _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBloeckeCount].NutzdatenHeader.Felder[elementName, _elsterInfoCount++].Wert = elementValue;
                    }
                }
                else
                {
                    _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBloeckeCount].NutzdatenHeader.Felder[elementName].Wert = elementValue;
                }
                lReturn = true;
            }
            return lReturn;
        }

        /// <summary>
        /// HandleNutzdaten()
        /// </summary>
        /// <param name="elementName">string</param>
        /// <param name="elementValue">string</param>
        /// <returns>bool</returns>
        private bool HandleNutzdaten(string elementName, string elementValue)
        {
            // Stores a Nutzdaten value into the current block's LStA or UStVA entry. Any
            // exception, such as a number CalcSum cannot parse, is added to Elster.Errors and
            // makes the result false; Parse then goes on with the next node.
            bool lReturn = false;
            try
            {
                if (_elster != null
               && !string.IsNullOrEmpty(elementValue))
                {
                    // In master-file mode, direct children of the four party elements get the
                    // parent's name as a prefix; for example Unternehmer/Name becomes
                    // "Unternehmer.Name".
                    if (_masterFile)
                    {
                        string _parent = _stack.Peek(1);
                        if (_parent == "DatenLieferant")
                        {
                            elementName = "DatenLieferant." + elementName;
                        }
                        else
                            if (_parent == "Berater")
                            {
                                elementName = "Berater." + elementName;
                            }
                            else
                                if (_parent == "Mandant")
                                {
                                    elementName = "Mandant." + elementName;
                                }
                                else
                                    if (_parent == "Unternehmer")
                                    {
                                        elementName = "Unternehmer." + elementName;
                                    }
                    }

                    // Jahr, Zeitraum and Steuernummer are captured only when not prefixed, so a
                    // Steuernummer directly under Mandant in a master file is not taken as the tax
                    // number.
                    if (elementName == "Jahr")
                    {
                        _taxYear = elementValue;
                    }
                    else
                        if (elementName == "Zeitraum")
                        {
                            _taxPeriod = elementValue;
                        }
                        else
                            if (elementName == "Steuernummer")
                            {
                                _taxNumber = elementValue;
                            }

                    // Summed fields are, in merge mode, names containing "Kz" except those
                    // containing one of the listed codes. The test is a substring test, so Kz100
                    // is excluded because it contains Kz10, and Kz230 because it contains Kz23.
                    if (_merge
                        && (elementName.Contains("Kz") && !elementName.Contains("Kz09") && !elementName.Contains("Kz10") &&
                              !elementName.Contains("Kz22")
                              && !elementName.Contains("Kz23") && !elementName.Contains("Kz23_Begruendung") &&
                              !elementName.Contains("Kz500")
                              && !elementName.Contains("Kz500_Begruendung") && !elementName.Contains("Kz26") &&
                              !elementName.Contains("Kz70") && !elementName.Contains("Kz29")))
                    {
                        if (_merge)
                        {
                            // The stored value is read from the same block and entry that the
                            // result is written back to below.
                            string _compareValue = string.Empty;

                            if (_taxType == "LStA")
                            {
                                _compareValue = _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBloeckeCount].Nutzdaten
                                    .LStAen["1", _taxTypCount].Felder[elementName].Wert;
                            }
                            else if (_taxType == "UStVA")
                            {
                                _compareValue = _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBloeckeCount].Nutzdaten
                                    .UStVAen["1", _taxTypCount].Felder[elementName].Wert;
                            }

                            // Example: stored "10" and file value "4" give "14", which the write
                            // below stores.
                            elementValue = this.CalcSum(elementValue, _compareValue);
                        }
                    }
                    else
                        if (!_masterFile)
                        {
                            // Non-master files contribute nothing but summed Kz values; blanking
                            // the value stops the write below.
                            elementValue = string.Empty;
                        }

                    // Only the LStA and UStVA tax types are written; with any other or unset type
                    // the value is dropped. DatenArt must therefore appear in the TransferHeader
                    // before the Nutzdaten.
                    if (!string.IsNullOrEmpty(elementValue))
                    {
                        if (_taxType == "LStA")
                        {
                            _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBloeckeCount].Nutzdaten.LStAen["1", _taxTypCount].Felder[elementName].Wert =
                                elementValue;
                        }
                        else if (_taxType == "UStVA")
                        {
                            _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBloeckeCount].Nutzdaten.UStVAen["1", _taxTypCount].Felder[elementName].Wert =
                                elementValue;
                        }
                    }

                    // Read after summing, so across merged files it is the running total: "3" in
                    // one file and "2" in the next leave "5".
                    if (elementName == "Kz86")
                    {
                        _kz86 = elementValue;
                    }
                    lReturn = true;
                }
            }
            catch (Exception e)
            {
                _elster.Errors.Add(e);
            }
            return lReturn;
        }
        #region utils
        /// <summary>
        /// CalcSum()
        /// </summary>
        /// <param name="value1">string</param>
        /// <param name="value2">string</param>
        /// <returns>string</returns>
        private string CalcSum(string value1, string value2)
        {
            // Adds two numeric strings. Without '.' or ',' in either, they are summed as Int64:
            // "3" + "2" gives "5". Otherwise '.' becomes the culture's currency decimal separator,
            // and both are parsed as double, summed, formatted with two decimals, with the
            // separator turned back into '.'. Under a culture using ',', "12.50" + "1,25" gives
            // 13.75, then "13.75". If one string is empty, the other is returned; two empty
            // strings give an empty result.
            string lReturn = string.Empty;
            if (!string.IsNullOrEmpty(value1)
                && !string.IsNullOrEmpty(value2))
            {
                if (value1.Contains(".") || value1.Contains(",") || value2.Contains(".") || value2.Contains(","))
                {
                    // When value2 has no separator, only value1 needs converting; the parse and
                    // the format are the same in both branches.
                    if (value2.Contains(".") || value2.Contains(","))
                    {
                        GetCurrencySeperator();
                        value1 = value1.Replace(".", _decimalSeperator);
                        value2 = value2.Replace(".", _decimalSeperator);
                        // F2 formats with the current culture, so the culture's separator is
                        // mapped back to '.' for the stored value.
                        lReturn = string.Format("{0:F2}", double.Parse(value1) + double.Parse(value2)).Replace(_decimalSeperator, ".");
                    }
                    else
                    {
                        GetCurrencySeperator();
                        value1 = value1.Replace(".", _decimalSeperator);
                        lReturn = string.Format("{0:F2}", double.Parse(value1) + double.Parse(value2)).Replace(_decimalSeperator, ".");
                    }
                }
                else
                {
                    lReturn = string.Format("{0}", Convert.ToInt64(value1) + Convert.ToInt64(value2));
                }

            }
            else
                if (value1.Length > 0 && string.IsNullOrEmpty(value2))
                {
                    lReturn = value1;
                }
                else
                    if (string.IsNullOrEmpty(value1) && !string.IsNullOrEmpty(value2))
                    {
                        lReturn = value2;
                    }
            return lReturn;
        }

        /// <summary>
        /// RemoveSubString()
        /// </summary>
        /// <param name="value">ref string</param>
        /// <param name="subString">string</param>
        private void RemoveSubString(ref string value, string subString)
        {
            // subString is a regular expression. All matches are removed, and the result is kept
            // only when it no longer matches. Example: pattern "ab" on "aabb" leaves "ab", which
            // still matches, so value stays "aabb".
            string bereinigt = string.Empty;
            System.Text.RegularExpressions.Regex rx = new System.Text.RegularExpressions.Regex(subString);
            bereinigt = rx.Replace(value, "");
            if (!rx.Match(bereinigt).Success)
            {
                value = bereinigt;
            }
        }

        /// <summary>
        /// GetCurrencySeperator()
        /// </summary>
        /// <returns>bool</returns>
        private bool GetCurrencySeperator()
        {
            // Reads the separators from the thread's current culture on the first call only; later
            // calls keep the cached values even if the culture changes. Returns true either way.
            bool lReturn = false;
            if (string.IsNullOrEmpty(_decimalSeperator)
                && string.IsNullOrEmpty(_thousanderSeperator))
            {
                System.Globalization.CultureInfo ci = System.Threading.Thread.CurrentThread.CurrentCulture;

                _decimalSeperator = ci.NumberFormat.CurrencyDecimalSeparator;
                _thousanderSeperator = ci.NumberFormat.CurrencyGroupSeparator;
                lReturn = true;
            }
            else
            {
                lReturn = true;
            }
            return lReturn;
        }
        #endregion
        #endregion

        #region public Properties
        /// <summary>
        /// Model that receives the parsed values; it must be set before Parse, or no handler writes
        /// anything.
        /// </summary>
        public ElsterLib Elster
        {
            get { return _elster; }
            set { _elster = value; }
        }
        public bool Merge
        {
            get { return _merge; }
            set { _merge = value; }
        }
        public string TaxYear
        {
            get { return _taxYear; }
            set { _taxYear = value; }
        }
        public string TaxPeriod
        {
            get { return _taxPeriod; }
            set { _taxPeriod = value; }
        }
        /// <summary>
        /// Set from DatenArt while parsing, and also settable by the caller before Parse.
        /// </summary>
        public string TaxType
        {
            get { return _taxType; }
            set { _taxType = value; }
        }
        public string TaxNumber
        {
            get { return _taxNumber; }
            set { _taxNumber = value; }
        }
        public string Kz86
        {
            get { return _kz86; }
            set { _kz86 = value; }
        }
        /// <summary>
        /// Decides whether headers, attributes and unsummed values are written; see
        /// HandleNutzdaten.
        /// </summary>
        public bool MasterFile
        {
            get { return _masterFile; }
            set { _masterFile = value; }
        }
        public string AnzahlLizenzen
        {
            get { return _numberOfLicense; }
            set { _numberOfLicense = value; }
        }
        #endregion
    }
}
