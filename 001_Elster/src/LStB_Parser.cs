/*
 * Reads an ELSTER wage-tax certificate XML string and copies its text values and attribute values
 * into the ElsterLib object model assigned through the Elster property. Parse walks the document
 * with a forward-only XmlReader and pushes each open element name onto a stack, so handlers can
 * find a value's place by looking at its ancestors. Per-element counters, raised as elements open
 * and cleared at group boundaries, supply the occurrence index for repeating fields. Text goes
 * through HandleStartElement to the TransferHeader, NutzdatenHeader or Nutzdaten handler,
 * attributes go to HandleAttribute, and HandleEndElement clears counters before popping the stack.
 * The Elster property must be set before Parse, or nothing is stored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;

namespace Renlarex.Shared.Elster
{
    /// <summary>
    /// Keeps the parser hidden from COM clients. One instance holds the stack and counters for a
    /// single Parse call at a time, so concurrent calls on the same instance would share that
    /// state.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
	public class LStB_Parser
	{
		#region Member

        /// <summary>
        /// Open element names from the root down to the current element. The code reads Peek(0) as
        /// the element just opened and Peek(1), Peek(2) and so on as its parent, grandparent and
        /// further ancestors.
        /// </summary>
        private StringStack _stack;

		/// <summary>
		/// 1-based number of the current Nutzdatenblock, used as the second index of
		/// NutzdatenBloecke. It is cleared only at the start of Parse and not by InitVariables, so
		/// it keeps counting across blocks within one document.
		/// </summary>
		private int _nutzdatenBlockCount;
		/// <summary>
		/// Occurrence counts of Info and ElsterInfo inside the current Zusatz group. They are
		/// cleared when a Zusatz element opens and when it closes.
		/// </summary>
		private int _zusatzInfoCount;
		private int _zusatzElsterInfoCount;
		/// <summary>
		/// 1-based number of the current Lohnsteuerbescheinigung within its Nutzdatenblock, used as
		/// the second index of LStBen. Each new Nutzdatenblock resets it through InitVariables.
		/// </summary>
		private int _lstbCount;
		/// <summary>
		/// The counters from here on are occurrence counts for repeating elements of one
		/// certificate. Each starts at 0 and is raised when its element opens, so the first
		/// occurrence is written to index 1, the second to index 2, and so on.
		/// </summary>
		private int _elstamCount;
		private int _steuerklasseCount;
		private int _kinderCount;
		private int _kirchensteuerabzugCount;
		private int _steuerfreibetragCount;
		private int _hinzurechnungsbetragCount;
		private int _stBegVBezCount;
		private int _vBezCount;
		private int _stBegVBezMKalJahrCount;
		private int _ermStVBezMKalJahrCount;
		private int _kammerbeitragCount;
		private int _nErmStVBezMKalJahrCount;
		private int _wertCount;
		private int _textCount;
		/// <summary>
		/// Shared by VerfasserInfo and AuftragnehmerInfo. Opening Verfasser or Auftragnehmer clears
		/// it, so each of the two groups numbers its info entries from 1.
		/// </summary>
		private int _infoCount;
		private int _mailCount;
		private int _webCount;
		private int _faxCount;
		private int _telCount;
		private int _stArtCount;
		private int _zInfoCount;
		private int _famStandCount;
		private int _pInfoCount;
		private int _relCount;
		private int _infoAddrCount;

		/// <summary>
		/// Target model that receives the values. When it is null, every handler skips its write,
		/// and Parse still walks the whole document.
		/// </summary>
		private ElsterLib _elster;

		#endregion

		#region Methoden

		/// <summary>
		/// Clears every counter except _nutzdatenBlockCount, including _lstbCount. It is called
		/// when a Parse starts and ends, and when a Nutzdatenblock opens or closes, so certificate
		/// numbering starts again in each block.
		/// </summary>
		private void InitVariables()
		{
			_lstbCount = 0;
			_zusatzInfoCount = 0;
			_zusatzElsterInfoCount = 0;
			_elstamCount = 0;
			_steuerklasseCount = 0;
			_kinderCount = 0;
			_kirchensteuerabzugCount = 0;
			_steuerfreibetragCount = 0;
			_hinzurechnungsbetragCount = 0;
			_stBegVBezCount = 0;
			_vBezCount = 0;
			_stBegVBezMKalJahrCount = 0;
			_ermStVBezMKalJahrCount = 0;
			_kammerbeitragCount = 0;
			_nErmStVBezMKalJahrCount = 0;
			_wertCount = 0;
			_textCount = 0;
			_infoCount = 0;
			_mailCount = 0;
			_webCount = 0;
			_faxCount = 0;
			_telCount = 0;
			_stArtCount = 0;
			_zInfoCount = 0;
			_famStandCount = 0;
			_pInfoCount = 0;
			_relCount = 0;
			_infoAddrCount = 0;
		}

		/// <summary>
		/// Returns the value from the last handler it called, not a summary of the whole run.
		/// HandleEndElement always returns true, so any document that ends with a closing tag
		/// yields true even if no values were stored. A document whose root is an empty element
		/// with no attributes yields false. Malformed XML makes XmlReader throw an XmlException,
		/// which leaves this method.
		/// </summary>
		public bool Parse(string xmlString)
		{

			bool retval = false;

			// Dropping comments, processing instructions and whitespace means only elements, text
			// and end tags reach the switch. Pretty-printing between tags therefore produces no
			// Text nodes that would be written as values.
			XmlReaderSettings sett = new XmlReaderSettings();
			sett.IgnoreComments = true;
			sett.IgnoreProcessingInstructions = true;
			sett.IgnoreWhitespace = true;

            XmlReader xtr = XmlReader.Create (new StringReader(xmlString), sett);

            if (xtr != null)
            {
                // The stack and block count are reset here so the same parser instance can parse a
                // second document.
                _stack = new StringStack();
                _nutzdatenBlockCount = 0;

                InitVariables();

                string element = string.Empty;
                bool isEmptyElement = false;

                while (xtr.Read())
                {
                    XmlNodeType nType = xtr.NodeType;

                    switch (nType)
                    {
                        // Elements with no text child, attributes or end tag do nothing beyond the
                        // bookkeeping in this case.
                        case XmlNodeType.Element:
                            element = xtr.Name;
                            _stack.Push(element);
                            // Read before the attribute loop, because once the reader moves onto
                            // an attribute, IsEmptyElement refers to that attribute and returns
                            // false.
                            isEmptyElement = xtr.IsEmptyElement;
                            // Counters are raised before the attributes are handled, so the
                            // attributes of the second Kinder element, for example, are written to
                            // occurrence 2 and not to occurrence 1.
                            SetCount(element);

                            for (int i = 0; i < xtr.AttributeCount; i++)
                            {
                                // The attribute's name and value are passed to HandleAttribute,
                                // which stores them as a named property of the field chosen by the
                                // stack top. Only the last call's result reaches retval.
                                xtr.MoveToAttribute(i);
                                retval = HandleAttribute(xtr.Name, xtr.Value);
                            }
                            // A self-closing element produces no EndElement node, so it is popped
                            // here to keep the stack matched. This also means its counter resets
                            // in HandleEndElement never run.
                            if (isEmptyElement)
                            {
                                _stack.Pop();
                            }
                            break;
                        // Uses the name of the most recently opened element. For text directly
                        // inside a leaf element, that name matches the stack top. Only Text nodes
                        // are handled, so values inside CDATA sections are not stored.
                        case XmlNodeType.Text:
                            retval = HandleStartElement(element, xtr.Value);
                            break;
                        // Clears counter groups and pops the closing element. Nothing is written
                        // here.
                        case XmlNodeType.EndElement:
                            retval = HandleEndElement();
                            break;
                    }
                }

                xtr.Close();

                // Leaves the counters at zero after the run. _nutzdatenBlockCount keeps the number
                // of the last block until the next Parse.
                InitVariables();
            }

			return retval;
		}

		/// <summary>
		/// Updates the occurrence counters when an element opens. Group elements such as Zusatz,
		/// Lohnsteuerbescheinigung, Verfasser and NatPers clear the counters of their children.
		/// Repeating elements add one to their own counter. Element names that match no branch
		/// change nothing.
		/// </summary>
		private void SetCount(string elementName)
		{
			if (elementName == "Zusatz")
			{
				_zusatzInfoCount = 0;
				_zusatzElsterInfoCount = 0;
			}
			else if (elementName == "Info")
			{
				_zusatzInfoCount += 1;
			}
			else if (elementName == "ElsterInfo")
			{
				_zusatzElsterInfoCount += 1;
			}
			else if (elementName == "Nutzdatenblock")
			{
				// A new block resets every per-certificate counter through InitVariables, so the
				// first certificate in every block is written as LStBen["1", 1].
				_nutzdatenBlockCount += 1;
				InitVariables();
			}
			else if (elementName == "Lohnsteuerbescheinigung")
			{
				// Starts a new certificate. Every per-certificate counter is cleared, but the
				// Zusatz counters and the Nutzdatenblock count are left as they are. For example,
				// the second certificate's first Steuerklasse goes to index 1 of LStBen["1", 2].
				_lstbCount += 1;

				_elstamCount = 0;
				_steuerklasseCount = 0;
				_kinderCount = 0;
				_kirchensteuerabzugCount = 0;
				_steuerfreibetragCount = 0;
				_hinzurechnungsbetragCount = 0;
				_stBegVBezCount = 0;
				_vBezCount = 0;
				_stBegVBezMKalJahrCount = 0;
				_ermStVBezMKalJahrCount = 0;
				_kammerbeitragCount = 0;
				_nErmStVBezMKalJahrCount = 0;
				_wertCount = 0;
				_textCount = 0;
				_infoCount = 0;
				_mailCount = 0;
				_webCount = 0;
				_faxCount = 0;
				_telCount = 0;
				_stArtCount = 0;
				_zInfoCount = 0;
				_famStandCount = 0;
				_pInfoCount = 0;
				_relCount = 0;
				_infoAddrCount = 0;
			}
			else if (elementName == "Verfasser")
			{
				// Verfasser and Auftragnehmer share _infoCount, so entering either one restarts
				// the info numbering.
				_infoCount = 0;
			}
			else if (elementName == "Auftragnehmer")
			{
				_infoCount = 0;
			}
			else if (elementName == "VerfasserInfo")
			{
				_infoCount += 1;
			}
			else if (elementName == "AuftragnehmerInfo")
			{
				_infoCount += 1;
			}
			else if (elementName == "ELStAM")
			{
				// ELStAM also raises the Steuerfreibetrag and Hinzurechnungsbetrag counters. Those
				// elements have no branch of their own, so their index equals the number of the
				// enclosing ELStAM.
				_elstamCount += 1;
				_steuerfreibetragCount += 1;
				_hinzurechnungsbetragCount += 1;
			}
			else if (elementName == "Steuerklasse")
			{
				_steuerklasseCount += 1;
			}
			else if (elementName == "Kinder")
			{
				_kinderCount += 1;
			}
			else if (elementName == "Kirchensteuerabzug")
			{
				_kirchensteuerabzugCount += 1;
			}
			else if (elementName == "StBegVBez")
			{
				_stBegVBezCount += 1;
			}
			else if (elementName == "VBez")
			{
				_vBezCount += 1;
			}
			else if (elementName == "StBegVBezMKalJahr")
			{
				_stBegVBezMKalJahrCount += 1;
			}
			else if (elementName == "ErmStVBezMKalJahr")
			{
				_ermStVBezMKalJahrCount += 1;
			}
			else if (elementName == "Kammerbeitrag")
			{
				_kammerbeitragCount += 1;
			}
			else if (elementName == "NErmStVBezMKalJahr")
			{
				_nErmStVBezMKalJahrCount += 1;
			}
			else if (elementName == "Wert")
			{
				_wertCount += 1;
			}
			else if (elementName == "Text")
			{
				_textCount += 1;
			}
			else if (elementName == "EMail")
			{
				_mailCount += 1;
			}
			else if (elementName == "Web")
			{
				_webCount += 1;
			}
			else if (elementName == "Tel")
			{
				_telCount += 1;
			}
			else if (elementName == "Fax")
			{
				_faxCount += 1;
			}
			else if (elementName == "Steuerart")
			{
				_stArtCount += 1;
			}
			else if (elementName == "ZusatzInfo")
			{
				_zInfoCount += 1;
			}
			else if (elementName == "FamStand")
			{
				_famStandCount += 1;
			}
			else if (elementName == "Religion")
			{
				_relCount += 1;
			}
			else if (elementName == "InfoAdresse")
			{
				_infoAddrCount += 1;
			}
			else if (elementName == "NatPers")
			{
				// Each NatPers starts its PersonInfo numbering at 1. The other NatPers child
				// counters are cleared when NatPers closes.
				_pInfoCount = 0;
			}
			else if (elementName == "PersonInfo")
			{
				_pInfoCount += 1;
			}


			return;
		}

		/// <summary>
		/// The first parameter holds the attribute name, not the element name. The method picks the
		/// target field from the element on top of the stack (sometimes from its ancestors too) and
		/// stores the value in that field's Eigenschaften under the attribute name. Attributes on
		/// elements that match no branch, and empty values, are skipped. It always returns true.
		/// </summary>
		private bool HandleAttribute(string elementName, string elementValue)
		{
			if (_elster != null && !string.IsNullOrEmpty(elementValue))
			{
               // The branches are tested in order and the first one that matches the top element
               // wins. Where a name can occur in several places, the inner checks on Peek(1) or
               // Peek(2) pick the field, and a parent that matches none of them drops the
               // attribute.
               if (_stack.Peek(0) == "TransferHeader")
                {
                    _elster.TransferHeader.Felder["TransferHeader"].Eigenschaften[elementName].Wert = elementValue;
                }
                else if (_stack.Peek(0) == "NutzdatenHeader")
				{
					// Header attributes are written to the NutzdatenHeader of the current block.
					// Certificate attributes further down go to certificate _lstbCount within that
					// block.
					_elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBlockCount].NutzdatenHeader.Felder["NutzdatenHeader"].Eigenschaften[elementName].Wert = elementValue;
				}
                else if (_stack.Peek(0) == "Empfaenger")
                {
                    _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBlockCount].NutzdatenHeader.Felder["Empfaenger"].Eigenschaften[elementName].Wert = elementValue;
                }
                else if (_stack.Peek(0) == "Ordnungsbegriff")
                {
                    // An Ordnungsbegriff is placed by its parent (Verfasser or Auftragnehmer).
                    // Under BetroffenerFall it is matched by its grandparent, because one element
                    // sits in between.
                    if (_stack.Peek(1) == "Verfasser")
                    {
                        _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBlockCount].Nutzdaten.LStBen["1", _lstbCount].Felder["Verfasser.Ordnungsbegriff"].Eigenschaften[elementName].Wert = elementValue;
                    }
                    else if (_stack.Peek(1) == "Auftragnehmer")
                    {
                        _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBlockCount].Nutzdaten.LStBen["1", _lstbCount].Felder["Auftragnehmer.Ordnungsbegriff"].Eigenschaften[elementName].Wert = elementValue;
                    }
                    else if (_stack.Peek(2) == "BetroffenerFall")
                    {
                        _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBlockCount].Nutzdaten.LStBen["1", _lstbCount].Felder["BetroffenerFall.Ordnungsbegriff"].Eigenschaften[elementName].Wert = elementValue;
                    }
                }
                else if (_stack.Peek(0) == "Tel")
                {
                    // Tel and Fax attributes are stored only when the grandparent is Verfasser
                    // (the parent being the Komm group). They are indexed by the counters that
                    // HandleEndElement clears when Komm closes.
                    if (_stack.Peek(2) == "Verfasser")
                    {
                        _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBlockCount].Nutzdaten.LStBen["1", _lstbCount].Felder["Verfasser.Komm.Tel", _telCount].Eigenschaften[elementName].Wert = elementValue;
                    }
                }
                else if (_stack.Peek(0) == "Fax")
                {
                    if (_stack.Peek(2) == "Verfasser")
                    {
                        _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBlockCount].Nutzdaten.LStBen["1", _lstbCount].Felder["Verfasser.Komm.Fax", _faxCount].Eigenschaften[elementName].Wert = elementValue;
                    }
                }
                else if (_stack.Peek(0) == "VerfasserInfo")
                {
                    _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBlockCount].Nutzdaten.LStBen["1", _lstbCount].Felder["Verfasser.VerfasserInfo", _infoCount].Eigenschaften[elementName].Wert = elementValue;
                }
                else if (_stack.Peek(0) == "AuftragnehmerInfo")
                {
                    _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBlockCount].Nutzdaten.LStBen["1", _lstbCount].Felder["Auftragnehmer.AuftragnehmerInfo", _infoCount].Eigenschaften[elementName].Wert = elementValue;
                }
                else if (_stack.Peek(0) == "Zeitraum")
                {
                    if (_stack.Peek(1) == "BetroffenerFall")
                    {
                        _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBlockCount].Nutzdaten.LStBen["1", _lstbCount].Felder["BetroffenerFall.Zeitraum"].Eigenschaften[elementName].Wert = elementValue;
                    }
                }
                else if (_stack.Peek(0) == "NatPers")
                {
                    if (_stack.Peek(1) == "BetroffenePerson")
                    {
                        _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBlockCount].Nutzdaten.LStBen["1", _lstbCount].Felder["BetroffenerFall.NatPers"].Eigenschaften[elementName].Wert = elementValue;
                    }
                }
                else if (_stack.Peek(0) == "Geburtsdaten")
                {
                    if (_stack.Peek(1) == "NatPers")
                    {
                        _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBlockCount].Nutzdaten.LStBen["1", _lstbCount].Felder["BetroffenerFall.NatPers.Geburtsdaten"].Eigenschaften[elementName].Wert = elementValue;
                    }
                }
                else if (_stack.Peek(0) == "PersonInfo")
                {
                    if (_stack.Peek(1) == "NatPers")
                    {
                        _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBlockCount].Nutzdaten.LStBen["1", _lstbCount].Felder["BetroffenerFall.NatPers.PersonInfo", _pInfoCount].Eigenschaften[elementName].Wert = elementValue;
                    }
                }
                else if (_stack.Peek(0) == "Adresse")
                {
                    _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBlockCount].Nutzdaten.LStBen["1", _lstbCount].Felder["BetroffenerFall.Adresse"].Eigenschaften[elementName].Wert = elementValue;
                }
                else if (_stack.Peek(0) == "InfoAdresse")
                {
                    _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBlockCount].Nutzdaten.LStBen["1", _lstbCount].Felder["BetroffenerFall.InfoAdresse", _infoAddrCount].Eigenschaften[elementName].Wert = elementValue;
                }
                else if (_stack.Peek(0) == "Steuerart")
                {
                    _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBlockCount].Nutzdaten.LStBen["1", _lstbCount].Felder["BetroffenerFall.Steuerart", _stArtCount].Eigenschaften[elementName].Wert = elementValue;
                }
                else if (_stack.Peek(0) == "ZusatzInfo")
                {
                    _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBlockCount].Nutzdaten.LStBen["1", _lstbCount].Felder["BetroffenerFall.ZusatzInfo", _zInfoCount].Eigenschaften[elementName].Wert = elementValue;
                }
                else if (_stack.Peek(0) == "Religion")
                {
                    if (_stack.Peek(1) == "NatPers")
                    {
                        _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBlockCount].Nutzdaten.LStBen["1", _lstbCount].Felder["BetroffenerFall.NatPers.Religion", _relCount].Eigenschaften[elementName].Wert = elementValue;
                    }
                }
                else if (_stack.Peek(0) == "Lohnsteuerbescheinigung")
                {
                    _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBlockCount].Nutzdaten.LStBen["1", _lstbCount].Felder["Lohnsteuerbescheinigung"].Eigenschaften[elementName].Wert = elementValue;
                }
                else if (_stack.Peek(0) == "Anweisung")
                {
                    _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBlockCount].Nutzdaten.LStBen["1", _lstbCount].Felder["Anweisung"].Eigenschaften[elementName].Wert = elementValue;
                }
                else if (_stack.Peek(0) == "Dauer")
                {
                    _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBlockCount].Nutzdaten.LStBen["1", _lstbCount].Felder["Dauer"].Eigenschaften[elementName].Wert = elementValue;
                }
                else if (_stack.Peek(0) == "Blockname")
                {
                    _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBlockCount].Nutzdaten.LStBen["1", _lstbCount].Felder["Arbeitnehmer.Familienname.Blockname"].Eigenschaften[elementName].Wert = elementValue;
                }
                else if (_stack.Peek(0) == "Person")
                {
                    _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBlockCount].Nutzdaten.LStBen["1", _lstbCount].Felder["Arbeitnehmer"].Eigenschaften[elementName].Wert = elementValue;
                }
                else if (_stack.Peek(0) == "ELStAM")
                {
                    _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBlockCount].Nutzdaten.LStBen["1", _lstbCount].Felder["ELStAM", _elstamCount].Eigenschaften[elementName].Wert = elementValue;
                }
                else if (_stack.Peek(0) == "Steuerklasse")
                {
                    _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBlockCount].Nutzdaten.LStBen["1", _lstbCount].Felder["Steuerklasse", _steuerklasseCount].Eigenschaften[elementName].Wert = elementValue;
                }
                else if (_stack.Peek(0) == "Kinder")
                {
                    _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBlockCount].Nutzdaten.LStBen["1", _lstbCount].Felder["Kinder", _kinderCount].Eigenschaften[elementName].Wert = elementValue;
                }
                else if (_stack.Peek(0) == "Kirchensteuerabzug")
                {
                    _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBlockCount].Nutzdaten.LStBen["1", _lstbCount].Felder["Kirchensteuerabzug", _kirchensteuerabzugCount].Eigenschaften[elementName].Wert = elementValue;
                }
                else if (_stack.Peek(0) == "Steuerfreibetrag")
                {
                    _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBlockCount].Nutzdaten.LStBen["1", _lstbCount].Felder["Steuerfreibetrag", _steuerfreibetragCount].Eigenschaften[elementName].Wert = elementValue;
                }
                else if (_stack.Peek(0) == "Hinzurechnungsbetrag")
                {
                    _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBlockCount].Nutzdaten.LStBen["1", _lstbCount].Felder["Hinzurechnungsbetrag", _hinzurechnungsbetragCount].Eigenschaften[elementName].Wert = elementValue;
                }
                else if (_stack.Peek(0) == "BruttoArbLohn")
                {
                    _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBlockCount].Nutzdaten.LStBen["1", _lstbCount].Felder["BruttoArbLohn"].Eigenschaften[elementName].Wert = elementValue;
                }
                else if (_stack.Peek(0) == "StBegVBez")
                {
                    _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBlockCount].Nutzdaten.LStBen["1", _lstbCount].Felder["StBegVBez", _stBegVBezCount].Eigenschaften[elementName].Wert = elementValue;
                }
                else if (_stack.Peek(0) == "VBez")
                {
                    // VBez and the elements that follow share one counter between the copy under
                    // Besteuerungsgrundlage and the plain copy, so both field names use the same
                    // running occurrence number.
                    if (_stack.Peek(1) == "Besteuerungsgrundlage")
                    {
                        _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBlockCount].Nutzdaten.LStBen["1", _lstbCount].Felder["Besteuerungsgrundlage.VBez", _vBezCount].Eigenschaften[elementName].Wert = elementValue;
                    }
                    else
                    {
                        _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBlockCount].Nutzdaten.LStBen["1", _lstbCount].Felder["VBez", _vBezCount].Eigenschaften[elementName].Wert = elementValue;
                    }
                }
                else if (_stack.Peek(0) == "StBegVBezMKalJahr")
                {
                    _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBlockCount].Nutzdaten.LStBen["1", _lstbCount].Felder["StBegVBezMKalJahr", _stBegVBezMKalJahrCount].Eigenschaften[elementName].Wert = elementValue;
                }
                else if (_stack.Peek(0) == "ErmStVBezMKalJahr")
                {
                    if (_stack.Peek(1) == "Besteuerungsgrundlage")
                    {
                        _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBlockCount].Nutzdaten.LStBen["1", _lstbCount].Felder["Besteuerungsgrundlage.ErmStVBezMKalJahr", _ermStVBezMKalJahrCount].Eigenschaften[elementName].Wert = elementValue;
                    }
                    else
                    {
                        _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBlockCount].Nutzdaten.LStBen["1", _lstbCount].Felder["ErmStVBezMKalJahr", _ermStVBezMKalJahrCount].Eigenschaften[elementName].Wert = elementValue;
                    }
                }
                else if (_stack.Peek(0) == "Kammerbeitrag")
                {
                    if (_stack.Peek(1) == "Besteuerungsgrundlage")
                    {
                        _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBlockCount].Nutzdaten.LStBen["1", _lstbCount].Felder["Besteuerungsgrundlage.Kammerbeitrag", _kammerbeitragCount].Eigenschaften[elementName].Wert = elementValue;
                    }
                    else
                    {
                        _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBlockCount].Nutzdaten.LStBen["1", _lstbCount].Felder["Kammerbeitrag", _kammerbeitragCount].Eigenschaften[elementName].Wert = elementValue;
                    }
                }
                else if (_stack.Peek(0) == "NErmStVBezMKalJahr")
                {
                    if (_stack.Peek(1) == "Besteuerungsgrundlage")
                    {
                        _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBlockCount].Nutzdaten.LStBen["1", _lstbCount].Felder["Besteuerungsgrundlage.NErmStVBezMKalJahr", _nErmStVBezMKalJahrCount].Eigenschaften[elementName].Wert = elementValue;
                    }
                    else
                    {
                        _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBlockCount].Nutzdaten.LStBen["1", _lstbCount].Felder["NErmStVBezMKalJahr", _nErmStVBezMKalJahrCount].Eigenschaften[elementName].Wert = elementValue;
                    }
                }
                else if (_stack.Peek(0) == "Wert")
                {
                    if (_stack.Peek(1) == "Besteuerungsgrundlage")
                    {
                        _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBlockCount].Nutzdaten.LStBen["1", _lstbCount].Felder["Besteuerungsgrundlage.Wert", _wertCount].Eigenschaften[elementName].Wert = elementValue;
                    }
                    else
                    {
                        _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBlockCount].Nutzdaten.LStBen["1", _lstbCount].Felder["Wert", _wertCount].Eigenschaften[elementName].Wert = elementValue;
                    }
                }
                else if (_stack.Peek(0) == "Text")
                {
                    if (_stack.Peek(1) == "Besteuerungsgrundlage")
                    {
                        _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBlockCount].Nutzdaten.LStBen["1", _lstbCount].Felder["Besteuerungsgrundlage.Text", _textCount].Eigenschaften[elementName].Wert = elementValue;
                    }
                    else
                    {
                        _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBlockCount].Nutzdaten.LStBen["1", _lstbCount].Felder["Text", _textCount].Eigenschaften[elementName].Wert = elementValue;
                    }
                }
                else if ((_stack.Peek(0) == "AuslandsPLZ") && (_stack.Peek(1) == "Adresse") && _stack.Peek(2) == "Person")
                {
                    // AuslandsPLZ needs its exact parent and grandparent. An Adresse directly
                    // under Person goes to the Arbeitnehmer field and one under Arbeitgeber goes
                    // to the Arbeitgeber field. Any other placement is ignored.
                    _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBlockCount].Nutzdaten.LStBen["1", _lstbCount].Felder["Arbeitnehmer.Adresse.AuslandsPLZ"].Eigenschaften[elementName].Wert = elementValue;
                }
                else if ((_stack.Peek(0) == "AuslandsPLZ") && (_stack.Peek(1) == "Adresse") && _stack.Peek(2) == "Arbeitgeber")
                {
                    _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBlockCount].Nutzdaten.LStBen["1", _lstbCount].Felder["Arbeitgeber.Adresse.AuslandsPLZ"].Eigenschaften[elementName].Wert = elementValue;
                }
            }

            // Always true, whether or not anything was stored.
            return true;
		}

		/// <summary>
		/// Clears the counters of the group that is closing, then pops it. The checks read Peek(0)
		/// before the pop because that entry is the element being closed.
		/// </summary>
		private bool HandleEndElement()
		{
            // Closing Zusatz resets its Info and ElsterInfo counts, as opening it does, so values
            // stored after the group cannot reuse its indices.
            if (_stack.Peek(0) == "Zusatz")
            {
                _zusatzInfoCount = 0;
                _zusatzElsterInfoCount = 0;
            }
            else if (_stack.Peek(0) == "Nutzdatenblock")
			{
				InitVariables();
			}
			else if (_stack.Peek(0) == "Komm")
			{
				// Closing a Komm group restarts the Tel, Fax, Web and EMail numbering, so the next
				// Komm group starts again at index 1.
				_telCount = 0;
				_faxCount = 0;
				_webCount = 0;
				_mailCount = 0;
			}
			else if (_stack.Peek(0) == "NatPers")
			{
				// Clears the per-person counters when NatPers closes. _pInfoCount is also cleared
				// when the next NatPers opens.
				_famStandCount = 0;
				_pInfoCount = 0;
				_relCount = 0;
				_infoAddrCount = 0;
			}

            // Every non-empty element produces exactly one EndElement, so this pop balances the
            // push made in Parse.
            _stack.Pop();

			return true;
		}

		/// <summary>
		/// Handles text content, despite its name. The section is chosen by ancestors anywhere on
		/// the stack, not only by the parent. The three conditions exclude one another, so at most
		/// one handler runs. Text outside all three sections, and empty text, returns false and is
		/// discarded.
		/// </summary>
		private bool HandleStartElement(string elementName, string elementValue)
		{
			bool retval = false;

			if (_elster != null && !string.IsNullOrEmpty(elementValue))
			{
				// TransferHeader text is handled here only when it is not also inside a
				// NutzdatenHeader or Nutzdaten, so text in those nested sections is not written to
				// the transfer header.
				if (_stack.Contains("TransferHeader") && !_stack.Contains("NutzdatenHeader") && !_stack.Contains("Nutzdaten"))
				{
					retval = HandleTransferHeader(elementName, elementValue);
				}
				if (_stack.Contains("NutzdatenHeader") && !_stack.Contains("Nutzdaten"))
				{
					retval = HandleNutzdatenHeader(elementName, elementValue);
				}
				// Anything below Nutzdaten counts as certificate data, even when a header element
				// is also on the stack.
				if (_stack.Contains("Nutzdaten"))
				{
					retval = HandleNutzdaten(elementName, elementValue);
				}
			}

			return retval;
		}

		/// <summary>
		/// Builds a dotted field key from the text element's name plus a prefix for its enclosing
		/// group, then writes the value into TransferHeader.Felder. For example, a text element
		/// whose parent is Rueckgabe, under RC, under TransferHeader, gets the key "Rueckgabe."
		/// followed by its own name.
		/// </summary>
		private bool HandleTransferHeader(string elementName, string elementValue)
		{
			bool retval = false;

			if (_elster != null && !string.IsNullOrEmpty(elementValue))
			{
				#region Felder
				// Datei matches on the parent alone. Rueckgabe and Stack are accepted only in the
				// full RC chain under TransferHeader, and in any other position they keep their
				// bare name.
				if (_stack.Peek(1) == "Datei")
				{
					elementName = "Datei." + elementName;
				}
				else if (_stack.Peek(1) == "Rueckgabe" && _stack.Peek(2) == "RC" && _stack.Peek(3) == "TransferHeader")
				{
					elementName = "Rueckgabe." + elementName;
				}
				else if (_stack.Peek(1) == "Stack" && _stack.Peek(2) == "RC" && _stack.Peek(3) == "TransferHeader")
				{
					elementName = "Stack." + elementName;
				}
				#endregion Felder

				#region Zusatz
				// A value directly inside Zusatz takes the Zusatz counter for its own element
				// name. For example, two Info elements with values a and b are written to
				// Felder["Zusatz.Info", 1] and Felder["Zusatz.Info", 2]. A child that is neither
				// Info nor ElsterInfo is not written, but the method still returns true.
				if (_stack.Peek(1) == "Zusatz")
				{
                    string peek = _stack.Peek(0).ToString();

					elementName = "Zusatz." + elementName;

                    if (peek == "Info")
					{
						_elster.TransferHeader.Felder[elementName, _zusatzInfoCount].Wert = elementValue;
					}
                    else if (peek == "ElsterInfo")
					{
						_elster.TransferHeader.Felder[elementName, _zusatzElsterInfoCount].Wert = elementValue;
					}
				}
				else
				{
					// Fields that do not repeat use the single-key indexer, with no occurrence
					// number.
					_elster.TransferHeader.Felder[elementName].Wert = elementValue;
				}
				#endregion Zusatz

				retval = true;
			}

			return retval;
		}

		/// <summary>
		/// Works like HandleTransferHeader, but writes to the NutzdatenHeader of block
		/// _nutzdatenBlockCount. It also accepts a Hersteller group directly under NutzdatenHeader.
		/// </summary>
		private bool HandleNutzdatenHeader(string elementName, string elementValue)
		{
			bool retval = false;

			if (_elster != null && !string.IsNullOrEmpty(elementValue))
			{
				#region Felder
				// The RC chain must end at NutzdatenHeader here. Values from the RC chain under
				// TransferHeader never reach this method, because HandleStartElement sends them
				// elsewhere.
				if (_stack.Peek(1) == "Rueckgabe" && _stack.Peek(2) == "RC" && _stack.Peek(3) == "NutzdatenHeader")
				{
					elementName = "Rueckgabe." + elementName;
				}
				else if (_stack.Peek(1) == "Stack" && _stack.Peek(2) == "RC" && _stack.Peek(3) == "NutzdatenHeader")
				{
					elementName = "Stack." + elementName;
				}
				else if (_stack.Peek(1) == "Hersteller" && _stack.Peek(2) == "NutzdatenHeader")
				{
					elementName = "Hersteller." + elementName;
				}
				#endregion Felder

				#region Zusatz
				if (_stack.Peek(1) == "Zusatz")
				{
					string peek = _stack.Peek(0).ToString();

					elementName = "Zusatz." + elementName;

					if (peek == "Info")
					{
						// The Zusatz counters are shared with the transfer header. They restart in
						// each Zusatz, so each header's Zusatz numbers its entries from 1.
						_elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBlockCount].NutzdatenHeader.Felder[elementName, _zusatzInfoCount].Wert = elementValue;
					}
					else if (peek == "ElsterInfo")
					{
						_elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBlockCount].NutzdatenHeader.Felder[elementName, _zusatzElsterInfoCount].Wert = elementValue;
					}
				}
				else
				{
					_elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBlockCount].NutzdatenHeader.Felder[elementName].Wert = elementValue;
				}
				#endregion Zusatz

				retval = true;
			}

			return retval;
		}

		/// <summary>
		/// Maps a certificate text value to a dotted field key and an occurrence index. It then
		/// writes to Felder[key, index] of certificate _lstbCount in block _nutzdatenBlockCount.
		/// The if-chain is ordered and only the first matching branch applies. Later branches look
		/// at the element's own name to choose a counter and keep the name unprefixed.
		/// </summary>
		private bool HandleNutzdaten(string elementName, string elementValue)
		{
			bool retval = false;

			// Fields that do not repeat, and any branch that does not set an index, are written to
			// occurrence 1.
			int i = 1;

			if (_elster != null && !string.IsNullOrEmpty(elementValue))
			{
				#region Felder
				// The three Info elements are matched by their own name before any parent check,
				// so their keys ignore where they sit. PersonInfo replaces its name with a fixed
				// key.
				if (elementName == "VerfasserInfo")
				{
					i = _infoCount;
					elementName = "Verfasser." + elementName;
				}
				else if (elementName == "AuftragnehmerInfo")
				{
					i = _infoCount;
					elementName = "Auftragnehmer." + elementName;
				}
				else if (elementName == "PersonInfo")
				{
					i = _pInfoCount;
					elementName = "BetroffenerFall.NatPers.PersonInfo";
				}
				else if (_stack.Peek(1) == "Verfasser")
				{
					elementName = "Verfasser." + elementName;
				}
				else if (_stack.Peek(2) == "VerfasserAdresse")
				{
					elementName = "Verfasser.StrAdresse." + elementName;
				}
				else if (_stack.Peek(1) == "PostfachAdresse" && _stack.Peek(3) == "VerfasserAdresse")
				{
					elementName = "Verfasser.PostfachAdresse." + elementName;
				}
				else if (_stack.Peek(1) == "GKAdresse" && _stack.Peek(3) == "VerfasserAdresse")
				{
					elementName = "Verfasser.GKAdresse." + elementName;
				}
				else if (_stack.Peek(1) == "Komm" && _stack.Peek(2) == "Verfasser")
				{

                    // Inside the Verfasser Komm group, only EMail and Web take their counters. Any
                    // other child here, including Tel and Fax, matches this branch first and is
                    // written to index 1.
                    if (elementName == "EMail")
					{
						i = _mailCount;
					}
                    else if (elementName == "Web")
					{
						i = _webCount;
					}

					elementName = "Verfasser.Komm." + elementName;

				}
				else if (_stack.Peek(1) == "Bearbeiter" && _stack.Peek(2) == "Verfasser")
				{
					elementName = "Verfasser.Bearbeiter." + elementName;
				}
				else if (_stack.Peek(1) == "Referenz" && _stack.Peek(2) == "Verfasser")
				{
					elementName = "Verfasser.Referenz." + elementName;
				}
				else if (_stack.Peek(1) == "IDM" && _stack.Peek(3) == "Verfasser")
				{
					elementName = "Verfasser.Referenz.IDM." + elementName;
				}
				else if (_stack.Peek(1) == "Auftragnehmer")
				{
					elementName = "Auftragnehmer." + elementName;
				}
				else if (_stack.Peek(2) == "AuftragnehmerAdresse")
				{
					elementName = "Auftragnehmer.StrAdresse." + elementName;
				}
				else if (_stack.Peek(1) == "PostfachAdresse" && _stack.Peek(3) == "AuftragnehmerAdresse")
				{
					elementName = "Auftragnehmer.PostfachAdresse." + elementName;
				}
				else if (_stack.Peek(1) == "GKAdresse" && _stack.Peek(3) == "AuftragnehmerAdresse")
				{
					elementName = "Auftragnehmer.GKAdresse." + elementName;
				}
				else if (_stack.Peek(1) == "Bearbeiter" && _stack.Peek(2) == "Auftragnehmer")
				{
					elementName = "Auftragnehmer.Bearbeiter." + elementName;
				}
				else if (_stack.Peek(1) == "Referenz" && _stack.Peek(2) == "Auftragnehmer")
				{
					elementName = "Auftragnehmer.Referenz." + elementName;
				}
				else if (_stack.Peek(1) == "IDM" && _stack.Peek(3) == "Auftragnehmer")
				{
					elementName = "Auftragnehmer.Referenz.IDM." + elementName;
				}
				else if (_stack.Peek(1) == "BetroffenerFall")
				{

                    // Direct children of BetroffenerFall are prefixed. Steuerart and ZusatzInfo
                    // repeat and take their running counts, and other children use index 1.
                    if (elementName == "Steuerart")
					{
						i = _stArtCount;
					}
                    else if (elementName == "ZusatzInfo")
					{
						i = _zInfoCount;
					}

					elementName = "BetroffenerFall." + elementName;

				}
				else if (_stack.Peek(1) == "Steuerfall")
				{
					elementName = "BetroffenerFall." + elementName;
				}
				else if (_stack.Peek(1) == "NatPers")
				{
					elementName = "BetroffenerFall.NatPers." + elementName;
				}
				else if (_stack.Peek(1) == "Geburtsname")
				{
					// Geburtsname has two readings. It is treated as the employee's birth name
					// when Person is its grandparent and Lohnsteuerbescheinigung sits four levels
					// up. Otherwise it is treated as part of the affected person's birth data.
					if (_stack.Peek(4) == "Lohnsteuerbescheinigung" && _stack.Peek(2) == "Person")
					{
						elementName = "Arbeitnehmer.Geburtsname." + elementName;
					}
					else
					{
						elementName = "BetroffenerFall.NatPers.Geburtsdaten." + elementName;
					}
				}
				else if (_stack.Peek(1) == "Geburtsdaten")
				{
					elementName = "BetroffenerFall.NatPers.Geburtsdaten." + elementName;
				}
				else if (_stack.Peek(1) == "FamStand")
				{
					i = _famStandCount;
					elementName = "BetroffenerFall.NatPers.FamStand." + elementName;
				}
				else if (_stack.Peek(1) == "Religion")
				{
					i = _relCount;
					elementName = "BetroffenerFall.NatPers.Religion." + elementName;
				}
				else if (_stack.Peek(2) == "Adresse" && _stack.Peek(3) == "BetroffenePerson")
				{
					// The address branches tell the affected person's address from an InfoAdresse
					// by how far up BetroffenePerson or InfoAdresse appears. The Peek depth also
					// depends on whether the street address or the postbox address is nested one
					// level deeper.
					elementName = "BetroffenerFall.Adresse.StrAdresse." + elementName;
				}
				else if (_stack.Peek(1) == "PostfachAdresse" && _stack.Peek(4) == "BetroffenePerson")
				{
					elementName = "BetroffenerFall.Adresse.PostfachAdresse." + elementName;
				}
				else if (_stack.Peek(1) == "GKAdresse" && _stack.Peek(4) == "BetroffenePerson")
				{
					elementName = "BetroffenerFall.Adresse.GKAdresse." + elementName;
				}
				else if (_stack.Peek(3) == "InfoAdresse")
				{
					// The InfoAdresse variants all use _infoAddrCount, so each InfoAdresse writes
					// its street, postbox or GK values to the same occurrence.
					i = _infoAddrCount;
					elementName = "BetroffenerFall.InfoAdresse.StrAdresse." + elementName;
				}
				else if (_stack.Peek(1) == "PostfachAdresse" && _stack.Peek(3) == "Adresse")
				{
					i = _infoAddrCount;
					elementName = "BetroffenerFall.InfoAdresse.PostfachAdresse." + elementName;
				}
				else if (_stack.Peek(1) == "GKAdresse" && _stack.Peek(3) == "Adresse")
				{
					i = _infoAddrCount;
					elementName = "BetroffenerFall.InfoAdresse.GKAdresse." + elementName;
				}
				else if (_stack.Peek(1) == "Besteuerungsgrundlage")
				{

                    // Children of Besteuerungsgrundlage choose their counter by their own name and
                    // get the prefix. For example, the second VBez there is written to
                    // Felder["Besteuerungsgrundlage.VBez", 2].
                    if (elementName == "VBez")
					{
						i = _vBezCount;
					}
                    else if (elementName == "ErmStVBezMKalJahr")
					{
						i = _ermStVBezMKalJahrCount;
					}
                    else if (elementName == "NErmStVBezMKalJahr")
					{
						i = _nErmStVBezMKalJahrCount;
					}
                    else if (elementName == "Kammerbeitrag")
					{
						i = _kammerbeitragCount;
					}
                    else if (elementName == "Wert")
					{
						i = _wertCount;
					}
                    else if (elementName == "Text")
					{
						i = _textCount;
					}

					elementName = "Besteuerungsgrundlage." + elementName;
				}
				else if (_stack.Peek(1) == "ELStAM")
				{
					// Direct children of ELStAM keep their bare name and are indexed by the
					// enclosing ELStAM's number.
					i = _elstamCount;
				}
				else if (_stack.Peek(1) == "Kontrollmitteilung")
				{
					elementName = "Kontrollmitteilung." + elementName;
				}
				else if (_stack.Peek(1) == "Anweisung")
				{
					elementName = "Anweisung." + elementName;
				}
				else if (_stack.Peek(1) == "Dauer")
				{
					elementName = "Dauer." + elementName;
				}
				else if (_stack.Peek(1) == "Familienname" && _stack.Peek(2) == "Person")
				{
					elementName = "Arbeitnehmer.Familienname." + elementName;
				}
				else if (_stack.Peek(0) == "Geburtsdatum" && _stack.Peek(1) == "Person")
				{
					elementName = "Arbeitnehmer." + elementName;
				}
				else if (_stack.Peek(1) == "Adresse" && _stack.Peek(2) == "Person")
				{
					elementName = "Arbeitnehmer.Adresse." + elementName;
				}
				else if (_stack.Peek(1) == "Arbeitgeber")
				{
					// Only the four ArbG names are renamed to Arbeitgeber keys. Any other direct
					// child of Arbeitgeber keeps its bare name and index 1.
					if (elementName == "ArbGName")
					{
						elementName = "Arbeitgeber.Name";
					}
					if (elementName == "ArbGFANr")
					{
						elementName = "Arbeitgeber.FANr";
					}
					if (elementName == "ArbGFAName")
					{
						elementName = "Arbeitgeber.FAName";
					}
					if (elementName == "ArbGStNr")
					{
						elementName = "Arbeitgeber.StNr";
					}
				}
				else if (_stack.Peek(1) == "Adresse" && _stack.Peek(2) == "Arbeitgeber")
				{
					elementName = "Arbeitgeber.Adresse." + elementName;
				}
				else if (elementName == "Info")
				{
					// From here on, no parent rule matched, so only the element's own name decides
					// the counter. These branches are reached only for text that sits directly in
					// the named element and whose parent matched nothing above.
					i = _zusatzInfoCount;
				}
                else if (elementName == "ElsterInfo")
				{
					i = _zusatzElsterInfoCount;
				}
                else if (elementName == "Steuerklasse")
				{
					i = _steuerklasseCount;
				}
                else if (elementName == "Kinder")
				{
					i = _kinderCount;
				}
                else if (elementName == "Kirchensteuerabzug")
				{
					i = _kirchensteuerabzugCount;
				}
                else if (elementName == "Steuerfreibetrag")
				{
					i = _steuerfreibetragCount;
				}
                else if (elementName == "Hinzurechnungsbetrag")
				{
					i = _hinzurechnungsbetragCount;
				}
                else if (elementName == "VBez")
				{
					i = _vBezCount;
				}
                else if (elementName == "StBegVBez")
				{
					i = _stBegVBezCount;
				}
                else if (elementName == "ErmStVBezMKalJahr")
				{
					i = _ermStVBezMKalJahrCount;
				}
                else if (elementName == "StBegVBezMKalJahr")
				{
					i = _stBegVBezMKalJahrCount;
				}
                else if (elementName == "Kammerbeitrag")
				{
					i = _kammerbeitragCount;
				}
                else if (elementName == "Wert")
				{
					i = _wertCount;
				}
                else if (elementName == "Text")
				{
					i = _textCount;
				}
                else if (elementName == "Tel")
				{
					i = _telCount;
				}
                else if (elementName == "Fax")
				{
					i = _faxCount;
				}
				#endregion Felder

				// Both NutzdatenBloecke and LStBen are addressed with the fixed first key "1" plus
				// the running block and certificate numbers kept by SetCount.
				_elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBlockCount].Nutzdaten.LStBen["1", _lstbCount].Felder[elementName, i].Wert = elementValue;

				retval = true;
			}

			return retval;
		}

		#endregion

		#region Eigenschaften

		/// <summary>
		/// Must be assigned before Parse. Parse reads it each time it stores a value and never
		/// creates or replaces it.
		/// </summary>
		public ElsterLib Elster
		{
			get { return _elster; }
			set { _elster = value; }
		}

		#endregion
	}
}
