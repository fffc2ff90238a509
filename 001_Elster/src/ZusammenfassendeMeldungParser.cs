/*
 * Streams an XML string with XmlReader and copies its values into the object model of the assigned
 * ElsterLib: TransferHeader fields, plus NutzdatenHeader fields and ZusammenfassendeMeldungen
 * entries for each data block. Every element name is pushed on a StringStack when it opens and
 * popped when it closes. The handlers decide where a value goes by inspecting the current element
 * and its ancestors. Attributes go to HandleAttribute, and text goes through HandleStartElement to
 * the handler for each open section. Counters kept across calls select the block, report and line,
 * so values land correctly only when elements arrive in document order. Elster must be set before
 * Parse, or nothing is stored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml;

namespace Renlarex.Shared.Elster
{
	[ComVisible(false)]
	internal class ZusammenfassendeMeldungParser
	{
		/// <summary>
		/// Holds the open element path. The handlers read Peek(0) as the current element and
		/// Peek(1) to Peek(3) as its ancestors.
		/// </summary>
		private StringStack _stack;

		/// <summary>
		/// Current block number used in NutzdatenBloecke["1", n]. It is raised by each
		/// Nutzdatenblock element and by every unternehmer after the first, and reset to 1 when
		/// DatenTeil closes.
		/// </summary>
		private int _nutzdatenBloeckeCount;

		/// <summary>
		/// Next numbered slot for a Zusatz Info value. It starts at 1 and is reset to 1 when Zusatz
		/// closes, so each Zusatz numbers its entries from 1.
		/// </summary>
		private int _infoCount;

		private int _elsterInfoCount;

		private int _fieldCount;

		private int _zmCount;

		/// <summary>
		/// Current report entry number. Each zm-zeilen carrying a waehrung attribute raises it, and
		/// it is reset to 0 when unternehmer closes.
		/// </summary>
		private int _zmZeilenCount;

		/// <summary>
		/// Line number within the current report entry. It is reset by waehrung and raised by each
		/// zeile carrying umsatzart, and it indexes the Umsatzart, Laenderkz_EG, UStId_EG and
		/// Betrag fields.
		/// </summary>
		private int _zmZeileCount;

		private ElsterLib _elster;

		/// <summary>
		/// Lets the first unternehmer reuse the current block number, while each later one opens a
		/// new block.
		/// </summary>
		private bool _firstTime = true;

		/// <summary>
		/// Built across two text nodes: quart supplies the first part and jahr completes and clears
		/// it.
		/// </summary>
		private string _meldezeitraum = string.Empty;

		private string _tempField = string.Empty;

		public ElsterLib Elster
		{
			get
			{
				return _elster;
			}
			set
			{
				_elster = value;
			}
		}

		public ZusammenfassendeMeldungParser()
		{
		}

		/// <summary>
		/// Returns whatever the last handled node returned. End elements always report true, so a
		/// document usually ends with true even if earlier text values were skipped.
		/// </summary>
		public bool Parse(string xmlString)
		{
			bool result = false;
			XmlReaderSettings settings = new XmlReaderSettings();
			settings.IgnoreComments = true;
			settings.IgnoreProcessingInstructions = true;
			settings.IgnoreWhitespace = true;
			XmlReader reader = XmlReader.Create(new StringReader(xmlString), settings);
			if (reader != null)
			{
				// Only the stack and the two info counters are reset here. The other counters and
				// _firstTime keep their values from any earlier Parse call.
				_stack = new StringStack();
				_infoCount = 1;
				_elsterInfoCount = 1;
				string startElement = string.Empty;
				while (reader.Read())
				{
					switch (reader.NodeType)
					{
						case XmlNodeType.Element:
							// The last opened element name is kept for the next Text node, because
							// XmlReader reports text without naming its element.
							startElement = reader.Name;
							if (startElement == "Nutzdatenblock")
							{
								_nutzdatenBloeckeCount++;
							}
							// Example: a Nutzdatenblock followed by two unternehmer elements gives
							// block 1 for the first unternehmer and block 2 for the second.
							if (startElement == "unternehmer")
							{
								if (_firstTime)
								{
									_firstTime = false;
								}
								else
								{
									_nutzdatenBloeckeCount++;
								}
							}
							// The push comes before the attributes are handled, so HandleAttribute
							// sees this element at Peek(0).
							_stack.Push(startElement);
							for (int i = 0; i < reader.AttributeCount; i++)
							{
								reader.MoveToAttribute(i);
								result = HandleAttribute(reader.Name, reader.Value);
							}
							// Returning from the attributes to the element makes IsEmptyElement
							// valid. A self-closing element produces no EndElement node, so it is
							// popped here to keep the stack balanced.
							reader.MoveToElement();
							if (reader.IsEmptyElement)
							{
								result = HandleEndElement();
							}
							break;
						case XmlNodeType.Text:
							result = HandleStartElement(startElement, reader.Value);
							break;
						case XmlNodeType.EndElement:
							result = HandleEndElement();
							break;
						case XmlNodeType.EndEntity:
							result = HandleEndElement();
							break;
					}
				}
				reader.Close();
			}
			return result;
		}

		/// <summary>
		/// Routes attributes by the current element. On TransferHeader, NutzdatenHeader and their
		/// Empfaenger children, each attribute is stored under its own name in Eigenschaften. In
		/// the report part, waehrung opens a new report entry and umsatzart opens a new line.
		/// Example: two zm-zeilen give entries 1 and 2, and three zeile elements inside the second
		/// give Umsatzart slots 1 to 3.
		/// </summary>
		private bool HandleAttribute(string elementName, string elementValue)
		{
			if (_elster != null && !string.IsNullOrEmpty(elementValue))
			{
				string text = _stack.Peek(0);
				if (text == "TransferHeader")
				{
					_elster.TransferHeader.Felder["TransferHeader"].Eigenschaften[elementName].Wert = elementValue;
				}
				else if (_stack.Peek(1) == "TransferHeader" && text == "Empfaenger")
				{
					_elster.TransferHeader.Felder["Empfaenger"].Eigenschaften[elementName].Wert = elementValue;
				}
				else if (text == "NutzdatenHeader")
				{
					_elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBloeckeCount].NutzdatenHeader.Felder["NutzdatenHeader"].Eigenschaften[elementName].Wert = elementValue;
				}
				else if (_stack.Peek(1) == "NutzdatenHeader" && text == "Empfaenger")
				{
					_elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBloeckeCount].NutzdatenHeader.Felder["Empfaenger"].Eigenschaften[elementName].Wert = elementValue;
				}
				else if (text == "zm-zeilen" && elementName == "waehrung")
				{
					_zmZeileCount = 0;
					_zmZeilenCount++;
					_elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBloeckeCount].Nutzdaten.ZusammenfassendeMeldungen["1", _zmZeilenCount].Felder["Waehrung"].Wert = elementValue;
				}
				else if (text == "zm-zeilen" && elementName == "meldeart")
				{
					_elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBloeckeCount].Nutzdaten.ZusammenfassendeMeldungen["1", _zmZeilenCount].Felder["Meldeart"].Wert = elementValue;
				}
				else if (text == "zeile" && elementName == "umsatzart")
				{
					_zmZeileCount++;
					_elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBloeckeCount].Nutzdaten.ZusammenfassendeMeldungen["1", _zmZeilenCount].Felder["Umsatzart", _zmZeileCount].Wert = elementValue;
				}
			}
			return true;
		}

		/// <summary>
		/// Resets counters on closing tags before popping. Peek(0) must still be the closing
		/// element for these checks to work.
		/// </summary>
		private bool HandleEndElement()
		{
			string text = _stack.Peek(0);
			if (text == "Zusatz")
			{
				_infoCount = 1;
				_elsterInfoCount = 1;
			}
			else if (text == "DatenTeil")
			{
				_nutzdatenBloeckeCount = 1;
			}
			if (text == "unternehmer")
			{
				_zmZeilenCount = 0;
			}
			_stack.Pop();
			return true;
		}

		/// <summary>
		/// The section checks look at the whole stack. TransferHeader values are excluded once
		/// NutzdatenHeader or Nutzdaten is open. The last two checks are independent, so both
		/// handlers run if both sections are open, and the result is the last one's.
		/// </summary>
		private bool HandleStartElement(string elementName, string elementValue)
		{
			bool result = false;
			if (_elster != null && !string.IsNullOrEmpty(elementValue))
			{
				if (_stack.Contains("TransferHeader") && !_stack.Contains("NutzdatenHeader") && !_stack.Contains("Nutzdaten"))
				{
					result = HandleTransferHeader(elementName, elementValue);
				}
				if (_stack.Contains("NutzdatenHeader"))
				{
					result = HandleNutzdatenHeader(elementName, elementValue);
				}
				if (_stack.Contains("Nutzdaten"))
				{
					result = HandleNutzdaten(elementName, elementValue);
				}
			}
			return result;
		}

		/// <summary>
		/// Prefixes the field name with its parent section; for example, text under TransferHeader,
		/// RC, Rueckgabe, Code is stored as "Rueckgabe.Code".
		/// </summary>
		private bool HandleTransferHeader(string elementName, string elementValue)
		{
			bool result = false;
			if (_elster != null && !string.IsNullOrEmpty(elementValue))
			{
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
				else if (_stack.Peek(1) == "Empfaenger")
				{
					elementName = "Empfaenger." + elementName;
				}
				// This check is separate from the chain above. Text under Zusatz becomes
				// "Zusatz.Info" or "Zusatz.ElsterInfo" in the next numbered slot, so two Info
				// elements fill slots 1 and 2. Other Zusatz children store nothing but still
				// return true.
				if (_stack.Peek(1) == "Zusatz")
				{
					string text = _stack.Peek(0);
					elementName = "Zusatz." + elementName;
					if (text == "Info")
					{
						_elster.TransferHeader.Felder[elementName, _infoCount++].Wert = elementValue;
					}
					else if (text == "ElsterInfo")
					{
						_elster.TransferHeader.Felder[elementName, _elsterInfoCount++].Wert = elementValue;
					}
				}
				else
				{
					_elster.TransferHeader.Felder[elementName].Wert = elementValue;
				}
				result = true;
			}
			return result;
		}

		/// <summary>
		/// Works like HandleTransferHeader, with Hersteller and Unternehmer prefixes, and writes
		/// into the current block's NutzdatenHeader instead of the TransferHeader.
		/// </summary>
		private bool HandleNutzdatenHeader(string elementName, string elementValue)
		{
			bool result = false;
			if (_elster != null && !string.IsNullOrEmpty(elementValue))
			{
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
				else if (_stack.Peek(1) == "Unternehmer")
				{
					elementName = "Unternehmer." + elementName;
				}
				if (_stack.Peek(1) == "Zusatz")
				{
					string text = _stack.Peek(0);
					elementName = "Zusatz." + elementName;
					if (text == "Info")
					{
						_elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBloeckeCount].NutzdatenHeader.Felder[elementName, _infoCount++].Wert = elementValue;
					}
					else if (text == "ElsterInfo")
					{
						_elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBloeckeCount].NutzdatenHeader.Felder[elementName, _elsterInfoCount++].Wert = elementValue;
					}
				}
				else
				{
					_elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBloeckeCount].NutzdatenHeader.Felder[elementName].Wert = elementValue;
				}
				result = true;
			}
			return result;
		}

		private bool HandleNutzdaten(string elementName, string elementValue)
		{
			bool result = false;
			if (_elster != null && !string.IsNullOrEmpty(elementValue))
			{
				if (!string.IsNullOrEmpty(elementValue))
				{
					// The first two characters are dropped and the rest is stored as UStId_DE, so
					// "AB123" becomes "123". A value shorter than two characters throws
					// ArgumentOutOfRangeException.
					if (_stack.Peek(1) == "unternehmer" && elementName == "knri")
					{
						_fieldCount++;
						elementName = "UStId_DE";
						elementValue = elementValue.Substring(2);
						_elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBloeckeCount].NutzdatenHeader.Felder[elementName].Wert = elementValue;
					}
					else if (_stack.Peek(2) == "unternehmer" && _stack.Peek(1) == "zulassNr" && elementName == "zulassnr1")
					{
						_elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBloeckeCount].NutzdatenHeader.Felder[elementName].Wert = elementValue;
					}
					else if (_stack.Peek(2) == "unternehmer" && _stack.Peek(1) == "zulassNr" && elementName == "zulassnr2")
					{
						_elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBloeckeCount].NutzdatenHeader.Felder["ZulassungsNr"].Wert = elementValue;
					}
					else if (_stack.Peek(2) == "unternehmer" && _stack.Peek(1) == "anschrift")
					{
						if (elementName == "name")
						{
							elementName = "Unternehmer.Name";
						}
						else if (elementName == "adresszusatz")
						{
							elementName = "Unternehmer.Adressenzusatz";
						}
						else if (elementName == "strasse")
						{
							elementName = "Unternehmer.Strasse";
						}
						else if (elementName == "hausnr")
						{
							elementName = "Unternehmer.HausNr";
						}
						else if (elementName == "hausnrzusatz")
						{
							elementName = "Unternehmer.HausNrZusatz";
						}
						else if (elementName == "plz")
						{
							elementName = "Unternehmer.PLZ";
						}
						else if (elementName == "ort")
						{
							elementName = "Unternehmer.Ort";
						}
						else if (elementName == "staat")
						{
							elementName = "Unternehmer.Staat";
						}
						else if (elementName == "telefon")
						{
							elementName = "Unternehmer.TelefonNr";
						}
						else if (elementName == "email")
						{
							elementName = "Unternehmer.Email";
						}
						_elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBloeckeCount].NutzdatenHeader.Felder[elementName].Wert = elementValue;
					}
					else if (_stack.Peek(2) == "unternehmer" && _stack.Peek(1) == "zm-zeilen")
					{
						_zmCount = 0;
						if (elementName == "anzeige")
						{
							_elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBloeckeCount].Nutzdaten.ZusammenfassendeMeldungen["1", _zmZeilenCount].Felder["Anzeige"].Wert = elementValue;
						}
						else if (elementName == "widerruf")
						{
							_elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBloeckeCount].Nutzdaten.ZusammenfassendeMeldungen["1", _zmZeilenCount].Felder["Widerruf"].Wert = elementValue;
						}
					}
					else if (_stack.Peek(3) == "unternehmer" && _stack.Peek(2) == "zm-zeilen" && _stack.Peek(1) == "mzr")
					{
						if (elementName == "quart")
						{
							// Convert.ToUInt32 throws on non-numeric text. A quart of "3" becomes
							// "03".
							_meldezeitraum = string.Format("{0:00}", Convert.ToUInt32(elementValue));
						}
						else if (elementName == "jahr")
						{
							// Appends the third and fourth characters, so quart "3" followed by
							// jahr "1234" stores Meldezeitraum "0334". Jahr needs at least four
							// characters, and quart must come first, or the value lacks its
							// leading part.
							_meldezeitraum += elementValue.Substring(2, 2);
							_elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBloeckeCount].Nutzdaten.ZusammenfassendeMeldungen["1", _zmZeilenCount].Felder["Meldezeitraum"].Wert = _meldezeitraum;
							_elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBloeckeCount].Nutzdaten.ZusammenfassendeMeldungen["1", _zmZeilenCount].Felder["Jahr"].Wert = elementValue;
							_meldezeitraum = string.Empty;
						}
					}
					else if (_stack.Peek(3) == "unternehmer" && _stack.Peek(2) == "zm-zeilen" && _stack.Peek(1) == "zeile")
					{
						_zmCount++;
						if (elementName == "knre")
						{
							// Splits the value after two characters into Laenderkz_EG and UStId_EG
							// for the current line, so "AB12345" yields "AB" and "12345". A value
							// shorter than two characters throws.
							string value = elementValue.Substring(0, 2);
							string value2 = elementValue.Substring(2, elementValue.Length - 2);
							_elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBloeckeCount].Nutzdaten.ZusammenfassendeMeldungen["1", _zmZeilenCount].Felder["Laenderkz_EG", _zmZeileCount].Wert = value;
							_elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBloeckeCount].Nutzdaten.ZusammenfassendeMeldungen["1", _zmZeilenCount].Felder["UStId_EG", _zmZeileCount].Wert = value2;
						}
						else if (elementName == "betrag")
						{
							_elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBloeckeCount].Nutzdaten.ZusammenfassendeMeldungen["1", _zmZeilenCount].Felder["Betrag", _zmZeileCount].Wert = elementValue;
						}
					}
				}
				result = true;
			}
			return result;
		}
	}
}
