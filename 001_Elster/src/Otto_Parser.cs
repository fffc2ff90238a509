/*
 * Reads a server response XML with a forward-only XmlReader and copies selected attributes and the
 * ZeitStempel text into the OttoDaten structure of the assigned ElsterLib. A stack of open element
 * names gives each attribute its context. Counters for Nutzdatenblock, NdSFehler and Arbeitgeber
 * elements supply the index of the entry it is written to. Elster must be set before Parse, since
 * Parse stores the raw XML on it first.
 */
using System.Xml;
using System.IO;

namespace Renlarex.Shared.Elster
{
    public class Otto_Parser
    {
        private StringStack _stack;
        private int _nutzdatenBloeckeCount;
        private int _ndsFehlerCount;
        private int _arbeitgeberCount;

        private ElsterLib _elster = null;

        private void InitVariables()
        {
            _nutzdatenBloeckeCount = 0;
            _ndsFehlerCount = 0;
            _arbeitgeberCount = 0;
        }

        /// <summary>
        /// Returns the result of the last handler that ran. A document ending in an end tag
        /// therefore gives true, whatever the text handler reported earlier.
        /// </summary>
        public bool Parse(string xmlString)
        {
            bool result = false;

            this.Elster.ServerXML = xmlString;


            XmlReaderSettings settings = new XmlReaderSettings();
            settings.IgnoreComments = true;
            settings.IgnoreProcessingInstructions = true;
            settings.IgnoreWhitespace = true;
            XmlReader xmlReader = XmlReader.Create(new StringReader(xmlString), settings);
            if (xmlReader != null)
            {
                _stack = new StringStack();
                InitVariables();

                string elementName = string.Empty;
                while (xmlReader.Read())
                {
                    XmlNodeType nType = xmlReader.NodeType;
                    switch (nType)
                    {
                        case XmlNodeType.Element:
                            elementName = xmlReader.Name;
                            // Counting happens before the push, so SetCount sees the parent at
                            // Peek(0) and the grandparent at Peek(1). Attributes are handled after
                            // the push, so HandleAttribute sees the element itself on top.
                            SetCount(elementName);
                            _stack.Push(elementName);
                            for (int i = 0; i < xmlReader.AttributeCount; i++)
                            {
                                xmlReader.MoveToAttribute(i);
                                result = HandleAttribute(xmlReader.Name, xmlReader.Value);
                            }
                            xmlReader.MoveToElement();
                            // A self-closing element produces no EndElement node, so it is removed
                            // here to keep the stack in step with the open elements.
                            if (xmlReader.IsEmptyElement) _stack.Pop();
                            break;

                        case XmlNodeType.Text:
                            // elementName is the most recently opened element, so text after a
                            // closed child is attributed to that child.
                            result = HandleStartElement(elementName, xmlReader.Value);
                            break;

                        case XmlNodeType.EndElement:
                            result = HandleEndElement(xmlReader.Name);
                            break;
                    }
                }
                xmlReader.Close();
            }
            return result;
        }

        /// <summary>
        /// A Nutzdatenblock counts only when nested in Protokoll/DatenTeil, and it restarts the
        /// NdSFehler count, so errors are numbered per block. The second error of block 2 goes to
        /// NutzdatenBloecke["1", 2].Felder["NdSFehler", 2]. Both prefixed Arbeitgeber forms share
        /// one counter.
        /// </summary>
        private void SetCount(string elementName)
        {
            if (elementName == "Nutzdatenblock" && _stack.Peek(0) == "DatenTeil" && _stack.Peek(1) == "Protokoll")
            {
                _nutzdatenBloeckeCount += 1;
                _ndsFehlerCount = 0;
            }
            else if (elementName == "NdSFehler")
            {
                _ndsFehlerCount += 1;
            }
            else if (elementName == "ael:Arbeitgeber")
            {
                _arbeitgeberCount += 1;
            }
            else if (elementName == "n1:Arbeitgeber")
            {
                _arbeitgeberCount += 1;
            }
        }

        /// <summary>
        /// Routes the attribute by the element on top of the stack and stores it as
        /// Eigenschaften[name].Wert of the matching field. The indexers create missing blocks and
        /// fields along the way. Empty values and a missing ElsterLib are skipped, and the method
        /// always returns true.
        /// </summary>
        private bool HandleAttribute(string elementName, string elementValue)
        {
            if (_elster != null && !string.IsNullOrEmpty(elementValue))
            {
                string lastStack = _stack.Peek(0).ToString();
                if (lastStack == "Protokoll")
                {
                    _elster.OttoDaten.Felder["Protokoll"].Eigenschaften[elementName].Wert = elementValue;
                }
                else if (lastStack == "DatenTeil" && _stack.Peek(1) == "Protokoll")
                {
                    _elster.OttoDaten.Datenteil.Felder["DatenTeil"].Eigenschaften[elementName].Wert = elementValue;
                }
                else if (lastStack == "Nutzdatenblock")
                {
                    _elster.OttoDaten.Datenteil.NutzdatenBloecke["1", _nutzdatenBloeckeCount].Felder["Nutzdatenblock"].Eigenschaften[elementName].Wert = elementValue;
                }
                else if (lastStack == "NdSFehler")
                {
                    _elster.OttoDaten.Datenteil.NutzdatenBloecke["1", _nutzdatenBloeckeCount].Felder["NdSFehler", _ndsFehlerCount].Eigenschaften[elementName].Wert = elementValue;
                }
                else if (lastStack == "ael:Aenderungsliste")
                {
                    _elster.OttoDaten.Felder["ael:Aenderungsliste"].Eigenschaften[elementName].Wert = elementValue;
                }
                else if (lastStack == "ael:Arbeitgeber")
                {
                    // Arbeitgeber entries go into the same NutzdatenBloecke collection as protocol
                    // blocks, indexed by the employer count. A count of 0 is mapped to index 1 by
                    // the collection.
                    _elster.OttoDaten.Datenteil.NutzdatenBloecke["1", _arbeitgeberCount].Felder["ael:Arbeitgeber"].Eigenschaften[elementName].Wert = elementValue;
                }
                else if (lastStack == "ael:AG-Verfahrenshinweis")
                {
                    _elster.OttoDaten.Datenteil.NutzdatenBloecke["1", _arbeitgeberCount].Felder["ael:AG-Verfahrenshinweis"].Eigenschaften[elementName].Wert = elementValue;
                }
                else if (lastStack == "n1:Aenderungsliste")
                {
                    _elster.OttoDaten.Felder["n1:Aenderungsliste"].Eigenschaften[elementName].Wert = elementValue;
                }
                else if (lastStack == "n1:Arbeitgeber")
                {
                    _elster.OttoDaten.Datenteil.NutzdatenBloecke["1", _arbeitgeberCount].Felder["n1:Arbeitgeber"].Eigenschaften[elementName].Wert = elementValue;
                }
                else if (lastStack == "n1:AG-Verfahrenshinweis")
                {
                    _elster.OttoDaten.Datenteil.NutzdatenBloecke["1", _arbeitgeberCount].Felder["n1:AG-Verfahrenshinweis"].Eigenschaften[elementName].Wert = elementValue;
                }
            }
            return true;
        }

        /// <summary>
        /// Pops entries until the end tag's name is on top, then pops that one as well. When the
        /// top is DatenTeil, the block count is set back to 1 first.
        /// </summary>
        private bool HandleEndElement(string elementName)
        {
            string lastStack = _stack.Peek(0).ToString();
            if (lastStack == "DatenTeil")
            {
                _nutzdatenBloeckeCount = 1;
            }
            while (lastStack != elementName)
            {
                _stack.Pop();
                lastStack = _stack.Peek(0).ToString();
            }
            _stack.Pop();
            return true;
        }

        /// <summary>
        /// Called for text nodes. Only ZeitStempel text is stored into OttoDaten.Felder, and only
        /// then is true returned.
        /// </summary>
        private bool HandleStartElement(string elementName, string elementValue)
        {
            bool result = false;
            if (_elster != null)
            {
                if (!string.IsNullOrEmpty(elementValue))
                {
                    if (elementName == "ZeitStempel")
                    {
                        _elster.OttoDaten.Felder[elementName].Wert = elementValue;
                        result = true;
                    }
                }
            }
            return result;
        }

        public ElsterLib Elster
        {
            set
            {
                _elster = value;
            }
            get
            {
                return _elster;
            }
        }
    }
}
