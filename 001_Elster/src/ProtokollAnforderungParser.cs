/*
 * Reads an XML response with a forward-only XmlReader and copies its attribute and text values
 * into the field collections of the ElsterLib object set through the Elster property. A
 * StringStack mirrors the path of open elements, and each handler decides where a value belongs by
 * inspecting the stack top and its ancestors. Counters track which Nutzdatenblock, protocol
 * Nutzdatenblock, NdSFehler entry and Zusatz info slot the current value goes to; they are reset
 * as the matching elements close. Elster must be assigned before Parse, otherwise values are read
 * and discarded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml;

namespace Renlarex.Shared.Elster
{
    #region ProtokollAnforderungParser

    [System.Runtime.InteropServices.ComVisible (false)]
    public class ProtokollAnforderungParser
    {
        #region private



        /// <summary>
        /// Open-element path. Peek(0) is compared against the element just pushed, and higher
        /// indexes against its ancestors.
        /// </summary>
        private StringStack _stack;
        /// <summary>
        /// Index of the current top-level Nutzdatenblock under Elster/DatenTeil, used as the second
        /// key of NutzdatenBloecke["1", n]. It stays 0 until the first block opens.
        /// </summary>
        private int _nutzdatenBloeckeCount;
        /// <summary>
        /// Next slot for a Zusatz Info value. It is post-incremented on each use and reset to 1
        /// when a Zusatz closes; the ElsterInfo slot below works the same way.
        /// </summary>
        private int _zusatzInfoCount;
        private int _elsterInfoCount;
        /// <summary>
        /// Index of the NdSFehler within the current protocol Nutzdatenblock. It is reset to 0 when
        /// such a block opens, so the first NdSFehler gets 1.
        /// </summary>
        private int _ndSFehlerCount;
        /// <summary>
        /// Index of the Nutzdatenblock inside a Protokoll's DatenTeil, reset to 0 when the
        /// Protokoll element closes.
        /// </summary>
        private int _protokollNutzdatenBloeckeCount;
        private ElsterLib _elster = null;

        #endregion



        /// <summary>
        /// Parses the XML string.
        /// </summary>
        /// <param name="xmlString">The XML string.</param>
        /// <returns></returns>
        public bool Parse(string xmlString)
        {
            // Holds only the result of the most recent handler call. HandleAttribute and
            // HandleEndElement always return true, so the returned value reflects the last nodes
            // read, not the whole document.
            bool success = false;

            XmlReaderSettings settings = new XmlReaderSettings();
            settings.IgnoreComments = true;
            settings.IgnoreProcessingInstructions = true;
            settings.IgnoreWhitespace = true;
            XmlReader reader = XmlReader.Create(new StringReader(xmlString), settings);

            if (reader != null)
            {
                // All parse state is recreated on each call. Info slots start at 1 and block
                // counters at 0, so the first block that opens gets index 1.
                _stack = new StringStack();
                _zusatzInfoCount = 1;
                _elsterInfoCount = 1;
                _nutzdatenBloeckeCount = 0;
                _protokollNutzdatenBloeckeCount = 0;
                _ndSFehlerCount = 0;

                String hElementName = String.Empty;
                bool hIsEmptyElement = false;

                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:
                            // Remembered for the following Text node. End tags do not update it,
                            // so it names the most recently opened element.
                            hElementName = reader.Name;
                            _stack.Push(hElementName);
                            // Captured before the attribute loop moves the reader onto attribute
                            // nodes, where IsEmptyElement no longer describes the element.
                            hIsEmptyElement = reader.IsEmptyElement;

                            if (hElementName.Equals("Nutzdatenblock"))
                            {
                                // The just-pushed name and its two ancestors decide which counter
                                // moves. Elster/DatenTeil/Nutzdatenblock advances the top-level
                                // block index, while Protokoll/DatenTeil/Nutzdatenblock advances
                                // the protocol block index and restarts NdSFehler numbering.
                                if (_stack.Peek(0).Equals("Nutzdatenblock") &&
                                    _stack.Peek(1).Equals("DatenTeil") &&
                                    _stack.Peek(2).Equals("Elster"))
                                {
                                    _nutzdatenBloeckeCount++;
                                }
                                else if (_stack.Peek(0).Equals("Nutzdatenblock") &&
                                    _stack.Peek(1).Equals("DatenTeil") &&
                                    _stack.Peek(2).Equals("Protokoll"))
                                {
                                    _protokollNutzdatenBloeckeCount++;
                                    _ndSFehlerCount = 0;
                                }
                            }



                            // Only the increment depends on this test; the attribute loop below
                            // runs for every element.
                            if (hElementName.Equals("NdSFehler"))
                                _ndSFehlerCount++;

                                // Attributes are handled while their element is still the stack
                                // top, which is how HandleAttribute picks their field group.
                                for (int i = 0; i < reader.AttributeCount; i++)
                                {
                                    reader.MoveToAttribute(i);
                                    success = HandleAttribute(reader.Name, reader.Value);
                                }

                                // XmlReader reports no EndElement for a self-closing element, so
                                // it is popped here to keep the stack in step.
                                if (hIsEmptyElement)
                                    _stack.Pop();
                        
                            break;

                        case XmlNodeType.Text:
                            // HandleStartElement receives the element's text, filed under the name
                            // of the last opened element.
                            success = HandleStartElement(hElementName, reader.Value);
                            break;

                        case XmlNodeType.EndElement:
                            // HandleEndElement decides from the stack top which counters to reset,
                            // then pops.
                            success = HandleEndElement(hElementName);
                            break;
                    }
                }
                reader.Close();
            }
            return success;
        }

        /// <summary>
        /// Handles the attribute.
        /// </summary>
        /// <param name="elementName">Name of the element.</param>
        /// <param name="elementValue">The element value.</param>
        /// <returns></returns>
        private bool HandleAttribute(string elementName, string elementValue)
        {
            // Routes the attribute by the stack-top element to the matching Felder group, keyed by
            // the attribute's name. Empty values, or no Elster target, are ignored.
            if (_elster != null &&
                !String.IsNullOrEmpty(elementValue))
            {
                String hStackTop = _stack.Peek(0).ToString();

                if (hStackTop.Equals("Elster"))
                {
                    _elster.TransferHeader.Felder["Elster"].Eigenschaften[elementName].Wert = elementValue;
                }

                else if (hStackTop.Equals("TransferHeader"))
                {
                    _elster.TransferHeader.Felder["TransferHeader"].Eigenschaften[elementName].Wert = elementValue;
                }

                else if (hStackTop.Equals("Empfaenger") &&
                    _stack.Peek(1).Equals("TransferHeader"))
                {
                    _elster.TransferHeader.Felder["Empfaenger"].Eigenschaften[elementName].Wert = elementValue;
                }


                else if (hStackTop.Equals("NutzdatenHeader"))
                {
                    _elster.Datenteil.NutzdatenBloecke
                        ["1", _nutzdatenBloeckeCount].NutzdatenHeader.Felder
                        ["NutzdatenHeader"].Eigenschaften[elementName].Wert = elementValue;
                }


                else if (hStackTop.Equals("Empfaenger"))
                {
                    _elster.Datenteil.NutzdatenBloecke
                        ["1", _nutzdatenBloeckeCount].NutzdatenHeader.Felder
                        ["Empfaenger"].Eigenschaften[elementName].Wert = elementValue;
                }


                else if (hStackTop.Equals("Protokoll"))
                {
                    _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBloeckeCount].Nutzdaten.Protokoll.Felder["Protokoll"].Eigenschaften[elementName].Wert = elementValue;
                }

                else if (hStackTop.Equals("ProtokollAnforderung"))
                {
                    _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBloeckeCount].Nutzdaten.ProtokollAnforderung.Felder["ProtokollAnforderung"].Eigenschaften[elementName].Wert = elementValue;
                }


                else if (hStackTop.Equals("DatenTeil"))
                {
                    _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBloeckeCount].Nutzdaten.Protokoll.Datenteil.Felder["DatenTeil"].Eigenschaften[elementName].Wert = elementValue;
                }

                else if (hStackTop.Equals("Nutzdatenblock"))
                {

                    // Indexed by both the top-level block counter and the protocol block counter,
                    // which the element-start code has already advanced for this Nutzdatenblock.
                    _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBloeckeCount].Nutzdaten.
                        Protokoll.Datenteil.NutzdatenBloecke["1", _protokollNutzdatenBloeckeCount].Felder["Nutzdatenblock"].Eigenschaften[elementName].Wert = elementValue;
                }

                else if (hStackTop.Equals("NdSFehler"))
                {
                    // Uses the NdSFehler count just incremented for this element, so attributes of
                    // the first NdSFehler in a block land at index 1.
                    _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBloeckeCount].Nutzdaten.
                        Protokoll.Datenteil.NutzdatenBloecke["1", _protokollNutzdatenBloeckeCount].NutzdatenStatusse["1", _ndSFehlerCount].Felder["NdSFehler"].Eigenschaften[elementName].Wert = elementValue;
                }










            }
            return true;
        }

        /// <summary>
        /// Handles the end element.
        /// </summary>
        /// <param name="elementName">Name of the element.</param>
        /// <returns></returns>
        private bool HandleEndElement(String elementName)
        {
            // Inspects the closing element on the stack top before popping it. In a well-formed
            // document each end tag matches an earlier push, so the stack is not empty here.
            String hStackTop = _stack.Peek(0).ToString();

            // Closing a Zusatz restarts both info slots at 1, so the next Zusatz numbers its Info
            // and ElsterInfo entries from 1 again.
            if (hStackTop.Equals("Zusatz"))
            {
                _zusatzInfoCount = 1;
                _elsterInfoCount = 1;
            }

            else if (hStackTop.Equals("DatenTeil") && !_stack.Peek(1).Equals("Protokoll"))
            {
                _nutzdatenBloeckeCount = 1;
            }

            // A separate if rather than else-if. A Protokoll end tag resets the protocol block
            // index to 0, so the next Protokoll numbers its blocks from 1.
            if (hStackTop.Equals("Protokoll"))
            {
                _protokollNutzdatenBloeckeCount = 0;
            }


            _stack.Pop();

            return true;
        }

        /// <summary>
        /// Handles the start element.
        /// </summary>
        /// <param name="elementName">Name of the element.</param>
        /// <param name="elementValue">The element value.</param>
        /// <returns></returns>
        private bool HandleStartElement(string elementName, string elementValue)
        {
            bool success = false;

            // By their stack conditions the three tests exclude each other, so at most one handler
            // stores the value. Text outside TransferHeader, NutzdatenHeader and Nutzdaten is
            // dropped and yields false.
            if (_elster != null &&
                !String.IsNullOrEmpty(elementValue))
            {
                //already handle TransferHeader
                if (_stack.Contains("TransferHeader") &&
                    !(_stack.Contains("NutzdatenHeader")) &&
                    !(_stack.Contains("Nutzdaten")))
                {
                    success = HandleTransferHeader(elementName, elementValue);
                }

                //handle nutzdatenheader
                if (_stack.Contains("NutzdatenHeader") &&
                    !(_stack.Contains("Nutzdaten")))
                {
                    success = HandleNutzdatenHeader(elementName, elementValue);
                }

                //handle Nutzdaten
                if (_stack.Contains("Nutzdaten"))
                {
                    success = HandleNutzdaten(elementName, elementValue);
                }
            }

            return success;
        }

        /// <summary>
        /// Handles the TransferHeader.
        /// </summary>
        /// <param name="elementName">Name of the element.</param>
        /// <param name="elementValue">The element value.</param>
        /// <returns></returns>
        private bool HandleTransferHeader(string elementName, string elementValue)
        {
            bool success = false;

            if (_elster != null &&
                !String.IsNullOrEmpty(elementValue))
            {
                String hStackTop = _stack.Peek(0).ToString();

                // The parent element selects a prefix for the field key. For example, text of an
                // element under TransferHeader/RC/Rueckgabe is stored as "Rueckgabe." plus its own
                // name. At most one prefix applies here or in the Zusatz test, since a parent
                // matches only one name.
                if (_stack.Peek(1).Equals("Datei"))
                {
                    elementName = "Datei." + elementName;
                }
                else if (_stack.Peek(1).Equals("Rueckgabe") &&
                    _stack.Peek(2).Equals("RC") &&
                    _stack.Peek(3).Equals("TransferHeader"))
                {
                    elementName = "Rueckgabe." + elementName;
                }
                else if (_stack.Peek(1).Equals("Stack") &&
                    _stack.Peek(2).Equals("RC") &&
                    _stack.Peek(3).Equals("TransferHeader"))
                {
                    elementName = "Stack." + elementName;
                }
                


                // Zusatz children are repeatable, so they use the indexed Felder overload.
                // Example: two Info elements in one Zusatz go to slots 1 and 2, leaving the
                // counter at 3 until the Zusatz closes. Children other than Info and ElsterInfo
                // are not stored.
                if (_stack.Peek(1).Equals("Zusatz"))
                {
                    elementName = "Zusatz." + elementName;
                    //wenn letztes String-Element = Info ist, dann handelt es sich um Zusatz->Info
                    if (hStackTop.Equals("Info"))
                        _elster.TransferHeader.Felder
                            [elementName, _zusatzInfoCount++].Wert = elementValue;
                    else if (hStackTop.Equals("ElsterInfo"))
                        _elster.TransferHeader.Felder
                            [elementName, _elsterInfoCount++].Wert = elementValue;
                }
                else
                {
                    _elster.TransferHeader.Felder[elementName].Wert = elementValue;
                }
                success = true;
            }
            return success;
        }

        /// <summary>
        /// Handles the nutzdaten header.
        /// </summary>
        /// <param name="elementName">Name of the element.</param>
        /// <param name="elementValue">The element value.</param>
        /// <returns></returns>
        private bool HandleNutzdatenHeader(string elementName, string elementValue)
        {
            bool success = false;

            if (_elster != null &&
                !String.IsNullOrEmpty(elementValue))
            {
                String hStackTop = _stack.Peek(0).ToString();

                // Same prefix scheme as the transfer header, checked against NutzdatenHeader
                // ancestors, with Hersteller as an extra direct parent. Values go to the header of
                // the current top-level block.
                if (_stack.Peek(1).Equals("Rueckgabe") &&
                    _stack.Peek(2).Equals("RC") &&
                    _stack.Peek(3).Equals("NutzdatenHeader"))
                {
                    elementName = "Rueckgabe." + elementName;
                }
                else if (_stack.Peek(1).Equals("Stack") &&
                    _stack.Peek(2).Equals("RC") &&
                    _stack.Peek(3).Equals("NutzdatenHeader"))
                {
                    elementName = "Stack." + elementName;
                }
                else if (_stack.Peek(1).Equals("Hersteller") &&
                    _stack.Peek(2).Equals("NutzdatenHeader"))
                {
                    elementName = "Hersteller." + elementName;
                }
                


                // Shares the info slot counters with the transfer header. Because closing a Zusatz
                // resets them, each Zusatz still starts at slot 1.
                if (_stack.Peek(1).Equals("Zusatz"))
                {
                    elementName = "Zusatz." + elementName;
                    //wenn letztes String-Element = Info ist, dann handelt es sich um Zusatz->Info
                    if (hStackTop.Equals("Info"))
                        _elster.Datenteil.NutzdatenBloecke
                        ["1", _nutzdatenBloeckeCount].NutzdatenHeader.Felder
                            [elementName, _zusatzInfoCount++].Wert = elementValue;
                    else if (hStackTop.Equals("ElsterInfo"))
                        _elster.Datenteil.NutzdatenBloecke
                        ["1", _nutzdatenBloeckeCount].NutzdatenHeader.Felder
                            [elementName, _elsterInfoCount++].Wert = elementValue;

                }
                else
                {
                    _elster.Datenteil.NutzdatenBloecke
                        ["1", _nutzdatenBloeckeCount].NutzdatenHeader.Felder
                        [elementName].Wert = elementValue;
                }
                success = true;
            }
            return success;
        }

        /// <summary>
        /// Handles the nutzdaten.
        /// </summary>
        /// <param name="elementName">Name of the element.</param>
        /// <param name="elementValue">The element value.</param>
        /// <returns></returns>
        private bool HandleNutzdaten(string elementName, string elementValue)
        {
            bool success = false;

            if (_elster != null &&
                !String.IsNullOrEmpty(elementValue))
            {

                // Values whose direct parent is ProtokollAnforderung go to that group; all other
                // text under Nutzdaten goes to the Protokoll fields. In both cases the key is the
                // bare element name.
                if (_stack.Peek(1).Equals("ProtokollAnforderung"))
                {
                    _elster.Datenteil.NutzdatenBloecke
                        ["1", _nutzdatenBloeckeCount].Nutzdaten.
                        ProtokollAnforderung.Felder[elementName].Wert = elementValue;
                }
                else
                {
                    _elster.Datenteil.NutzdatenBloecke
                        ["1", _nutzdatenBloeckeCount].Nutzdaten.
                        Protokoll.Felder[elementName].Wert = elementValue;
                }
                success = true;
            }
            return success;
        }



        #region get/set



        /// <summary>
        /// Target object that receives all parsed values. It must be set before Parse, which writes
        /// into it rather than replacing it.
        /// </summary>
        public ElsterLib Elster
        {
            get { return _elster; }
            set { _elster = value; }
        }



        #endregion


    }

    #endregion

}
