/*
 * Reads an XML document and stores its element texts and attribute values into the ElsterLib
 * object model set through the Elster property. Parse pushes each opened element name onto a stack
 * and pops it at the matching end tag. The handlers route each value by looking at the current
 * element and its ancestors on that stack. Counters track which repeated element a value belongs
 * to: which Nutzdatenblock, DatenartBereitstellung, Bereitstellung, Meta and Zusatz entry.
 * SetCount keeps these counters current as elements open.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;
using System.Text.RegularExpressions;
namespace Renlarex.Shared.Elster
{

	internal class Lohn2_Parser_v3
	{
		#region declaration of variables
		/// <summary>
		/// Names of the open elements; the handlers treat Peek(0) as the innermost open element and
		/// Peek(1) as its parent.
		/// </summary>
		private StringStack _stack;
		/// <summary>
		/// Position of the current regular Nutzdatenblock, used as the index in
		/// NutzdatenBloecke["1", n]; it stays 0 until the first block opens.
		/// </summary>
		private int _nutzdatenBloeckeCount;
		/// <summary>
		/// Counts Nutzdatenblock elements under Protokoll/DatenTeil; this counter is only
		/// incremented and does not address any storage.
		/// </summary>
		private int _nutzdatenBloeckeProtokollCount;
		
		/// <summary>
		/// Running indexes for repeated Zusatz Info and ElsterInfo texts. The TH pair runs across
		/// the whole document, while the NDH pair restarts with each Nutzdatenblock.
		/// </summary>
		private int _zusatzInfoCountTH;
		private int _zusatzElsterInfoCountTH;
		private int _zusatzInfoCountNDH;
		private int _zusatzElsterInfoCountNDH;

		/// <summary>
		/// Indexes for nested repeats: DatenartBereitstellung within a block, Bereitstellung within
		/// a Bereitstellungen list, and Meta within a Bereitstellung. Each one is reset when its
		/// parent element opens.
		/// </summary>
		private int _datenartBereitstellungCount;
		private int _bereitstellungCount;
		private int _metaCount;
		
		private ElsterLib _elster;
		private string _decimalSeperator = String.Empty;
		private string _thousanderSeperator = String.Empty;
		#endregion declaration of variables

		#region constructor
		public Lohn2_Parser_v3()
		{}
		#endregion constructor
				
		#region methodes
        
	    /// <summary>
	    /// Resets counters before each parse; _bereitstellungCount is not reset here and is only
	    /// zeroed when a Bereitstellungen element opens.
	    /// </summary>
	    private void InitVariables()
	    {
            _nutzdatenBloeckeCount = 0;
            _nutzdatenBloeckeProtokollCount = 0;
            _zusatzInfoCountTH = 0;
            _zusatzElsterInfoCountTH = 0;
            _zusatzInfoCountNDH = 0;
            _zusatzElsterInfoCountNDH = 0;
            _datenartBereitstellungCount = 0;
            _metaCount = 0;
	    }
        public bool Parse(string xmlString)
		{
			bool result = false;
			XmlReaderSettings settings = new XmlReaderSettings();
			// Comments, processing instructions and whitespace-only nodes are skipped, so Text
			// nodes carry only content and the stack sees only elements.
			settings.IgnoreComments = true;
			settings.IgnoreProcessingInstructions = true;
			settings.IgnoreWhitespace = true;
			XmlReader xmlReader = XmlReader.Create(new StringReader(xmlString), settings);
			
			if (xmlReader!=null)
			{
				_stack = new StringStack();
				
				InitVariables();
				//_nutzdatenBloeckeCount wird in HandleEndElement beim Ende von DatenTeil auf 1 gesetzt
				_nutzdatenBloeckeCount = 0;
				_nutzdatenBloeckeProtokollCount = 0;
                _datenartBereitstellungCount = 0;
				string _previousNodeName = String.Empty;
	            while (xmlReader.Read())
	            {
	                switch (xmlReader.NodeType)
                    {
                        case XmlNodeType.Element: // The node is an element.
                            //initialisiere _previousNodeName
                            _previousNodeName = xmlReader.Name;
                            // SetCount runs before Push, so inside it Peek(0) is the parent of the
                            // new element; the Protokoll test depends on this.
                            SetCount(_previousNodeName);
                            _stack.Push(_previousNodeName);
                            
                            // Attributes are read after Push, so HandleAttribute sees the owning
                            // element on top of the stack.
                            while (xmlReader.MoveToNextAttribute()) // Read the attributes.
                            {
                                //behandle Attribut
                                result = HandleAttribute(xmlReader.Name, xmlReader.Value);
                            }
                            xmlReader.MoveToElement();
                            // An empty element produces no EndElement node, so it is popped here
                            // to keep the stack balanced.
                            if (xmlReader.IsEmptyElement) _stack.Pop();
                            break;
                        case XmlNodeType.Text:
                            // Text is assigned to the most recently opened element. The result is
                            // overwritten at every handled node, so Parse returns only the outcome
                            // of the last one.
                            result = HandleStartElement(_previousNodeName , xmlReader.Value);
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

        private void SetCount(string elementName)
        {
            // Peek(0) is the parent here, so this test matches a block whose parent is DatenTeil
            // and whose grandparent is Protokoll.
            if ((elementName == "Nutzdatenblock") &&
                (_stack.Peek(0) == "DatenTeil") &&
                (_stack.Peek(1) == "Protokoll"))
            {
                //Falls Protokoll der hier enthaltende Nutzdatenblock hochzählen
                _nutzdatenBloeckeProtokollCount++;
                return; //wegen der unteren if-Bedingung (sonst 2-fach hochzählung)
            }
            
            if (elementName == "Nutzdatenblock")
            {
                _nutzdatenBloeckeCount++;
                // A new block restarts its nested counters, so the first DatenartBereitstellung
                // and the first Zusatz entry of every block get index 1 again.
                _datenartBereitstellungCount = 0;
                _zusatzInfoCountNDH = 0;
                _zusatzElsterInfoCountNDH = 0;
            }
            else if (elementName == "DatenartBereitstellung")
            {
                _datenartBereitstellungCount++;
            }
            else if (elementName == "Bereitstellungen")
            {
                _bereitstellungCount = 0;
            }
            else if (elementName == "Bereitstellung")
            {
                // Each Bereitstellung starts its Meta numbering afresh, and it takes the next
                // Bereitstellung index, 1, 2 and so on, within its Bereitstellungen list.
                _metaCount = 0;
                _bereitstellungCount++;
            }
            else if (elementName == "Meta")
            {
                _metaCount++;
            }
            return;
        }

        private bool HandleAttribute(string elementName, string elementValue)
        {
            // Empty attribute values are skipped; when no ElsterLib target is set, nothing is
            // stored at all.
            if (_elster != null && !String.IsNullOrEmpty(elementValue))
            {
                // Peek(0) is the element that carries the attribute, and Peek(1) distinguishes
                // elements with the same name in different sections, such as Empfaenger.
                string topElement = _stack.Peek(0).ToString();
                if (topElement == "TransferHeader")
                {
                    _elster.TransferHeader.Felder["TransferHeader"].Eigenschaften[elementName].Wert = elementValue;
                }
                else if ((topElement == "Empfaenger") && (_stack.Peek(1) == "TransferHeader"))
                {
                    _elster.TransferHeader.Felder["Empfaenger"].Eigenschaften[elementName].Wert = elementValue;
                }
                else if (topElement == "NutzdatenHeader")
                {
                    _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBloeckeCount].NutzdatenHeader.Felder["NutzdatenHeader"].Eigenschaften[elementName].Wert = elementValue;
                }
                else if ((topElement == "Empfaenger") && (_stack.Peek(1) == "NutzdatenHeader"))
                {
                    _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBloeckeCount].NutzdatenHeader.Felder["Empfaenger"].Eigenschaften[elementName].Wert = elementValue;
                }
				else if ((topElement == "Datenabholung") && (_stack.Peek(1) == "Nutzdaten"))
                {
                    _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBloeckeCount].Nutzdaten.Datenabholung.Felder["Datenabholung"].Eigenschaften[elementName].Wert = elementValue;
                }
                else if ((topElement == "Abholung") && (_stack.Peek(1) == "Datenabholung"))
                {
                    _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBloeckeCount].Nutzdaten.Datenabholung.Felder["Abholung"].Eigenschaften[elementName].Wert = elementValue;
                }
                else if ((topElement == "PostfachAnfrageAntwort") && (_stack.Peek(1) == "Datenabholung"))
                {
                    _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBloeckeCount].Nutzdaten.Datenabholung.Felder["PostfachAnfrageAntwort"].Eigenschaften[elementName].Wert = elementValue;
                }
                else if (topElement.IndexOf("DatenartBereitstellung") >= 0)
                {
                    // Substring tests: this branch has to come before the Bereitstellung branch,
                    // because "DatenartBereitstellung" also contains "Bereitstellung". A
                    // Bereitstellungen element falls into the next branch.
                    _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBloeckeCount].Nutzdaten.Datenabholung.Felder["DatenartBereitstellung", _datenartBereitstellungCount].Eigenschaften[elementName].Wert = elementValue;
                }
                else if (topElement.IndexOf("Bereitstellung") >= 0)
                {
                    // The value is stored on the entry selected by the current
                    // DatenartBereitstellung and Bereitstellung counters. For a Bereitstellungen
                    // element, the Bereitstellung counter was just reset to 0.
                    _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBloeckeCount].Nutzdaten.Datenabholung.DatenartBereitstellung["1", _datenartBereitstellungCount]["1", _bereitstellungCount].Felder["Bereitstellung"].Eigenschaften[elementName].Wert = elementValue;
                }
                    else if ((topElement == "Meta") && (_stack.Peek(1) == "MetaInformationen"))
                {
                    _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBloeckeCount].Nutzdaten.Datenabholung.DatenartBereitstellung["1", _datenartBereitstellungCount]["1", _bereitstellungCount].Felder["Meta", _metaCount].Eigenschaften[elementName].Wert = elementValue;
                }
                else if(topElement.IndexOf("Datenpaket") >= 0)
                {
                    // Datenpaket attributes become plain fields named after the attribute on the
                    // current Bereitstellung, without an Eigenschaften level.
                    _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBloeckeCount].Nutzdaten.Datenabholung.DatenartBereitstellung["1", _datenartBereitstellungCount]["1", _bereitstellungCount].Felder[elementName].Wert = elementValue;
					}
       				else if ((topElement == "PostfachAnfrage") && (_stack.Peek(1) == "Datenabholung"))
				{
					_elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBloeckeCount].Nutzdaten.Datenabholung.Felder["PostfachAnfrage"].Eigenschaften[elementName].Wert = elementValue;
				}
            }
            // Always reports success, even when the attribute matched no branch.
            return true;
        }
        
        private bool HandleEndElement(string elementName)
        {
	        string topElement = _stack.Peek(0).ToString();
			if(topElement == "DatenTeil")
            {
                 _nutzdatenBloeckeCount = 1;

            }
            // Pops any names left above the closing element so the stack stays in step with the
            // document; the final Pop then removes the element itself.
            while (topElement != elementName)
            {
                _stack.Pop();
                topElement = _stack.Peek(0).ToString();
            }
            _stack.Pop();//end part and pop from stack followed by pop next
            return true;
        }
		
        private bool HandleStartElement(string elementName, string elementValue)
		{			
			bool result = false;
            if (_elster != null && !String.IsNullOrEmpty(elementValue))
			{
                // The three ancestry tests exclude each other, so at most one handler runs. Text
                // outside these sections stores nothing and yields false.
                if (_stack.Contains("TransferHeader") && !_stack.Contains("NutzdatenHeader") && !_stack.Contains("Nutzdaten"))
                { result = HandleTransferHeader(elementName, elementValue); }
                if (_stack.Contains("NutzdatenHeader") && !_stack.Contains("Nutzdaten"))
                { result = HandleNutzdatenHeader(elementName, elementValue); }
                if (_stack.Contains("Nutzdaten"))
                {
                    result = HandleNutzdaten(elementName, elementValue);
                }
			}
			return result;
		}

        private bool HandleTransferHeader(string elementName, string elementValue)
        {
            bool result = false;
            if (_elster != null && !String.IsNullOrEmpty(elementValue))
            {
                // The text belongs to the element on top of the stack, so Peek(1) is its parent,
                // and the parent name becomes a prefix. For example, element X under Empfaenger
                // under TransferHeader is stored as field "Empfaenger.X".
                if ((_stack.Peek(1) == "Empfaenger") && (_stack.Peek(2) == "TransferHeader"))
                    { elementName = "Empfaenger." + elementName; }
                if ((_stack.Peek(1) == "Datei") && (_stack.Peek(2) == "TransferHeader"))
                    { elementName = "Datei." + elementName; }
                if ((_stack.Peek(1) == "Rueckgabe") && (_stack.Peek(2) == "RC") && (_stack.Peek(3) == "TransferHeader"))
                    { elementName = "Rueckgabe." + elementName; }
				if ((_stack.Peek(1) == "Stack") && (_stack.Peek(2) == "RC") && (_stack.Peek(3) == "TransferHeader"))
                    { elementName = "Stack." + elementName; }
                if ((_stack.Peek(1) == "Zusatz") && (_stack.Peek(2) == "TransferHeader"))
                { 
                    string topElement = _stack.Peek(0).ToString();
                    elementName = "Zusatz." + elementName; 
                    // Each Info or ElsterInfo text takes the next index, so the first Info text is
                    // stored under "Zusatz.Info" index 1 and the second under index 2. Other
                    // children of Zusatz are not stored.
                    if (topElement == "Info")
						_elster.TransferHeader.Felder[elementName, ++_zusatzInfoCountTH].Wert = elementValue;
                    else if (topElement == "ElsterInfo")
						_elster.TransferHeader.Felder[elementName, ++_zusatzElsterInfoCountTH].Wert = elementValue;
                }
                else
                    { _elster.TransferHeader.Felder[elementName].Wert = elementValue; }
                
                result = true;
            }
            return result;
        }
        
        private bool HandleNutzdatenHeader(string elementName, string elementValue)
        {
            bool result = false;
            if (_elster != null && !String.IsNullOrEmpty(elementValue))
            {
                // Only the direct parent is tested here, so a Rueckgabe or Stack parent anywhere
                // inside the header adds its prefix.
                if (_stack.Peek(1) == "Rueckgabe")
                    { elementName = "Rueckgabe." + elementName; }
				if (_stack.Peek(1) == "Stack")
                    { elementName = "Stack." + elementName; }
                if (_stack.Peek(1) == "Zusatz") //other than in TransferHeader here Hersteller may be a child node
                { 
                    string topElement = _stack.Peek(0).ToString();
                    elementName = "Zusatz." + elementName; //notwendig da Indizes an andere Namen gekoppelt werden
                    // The NDH counters were reset when the block opened, so the numbering starts
                    // at 1 again in every Nutzdatenblock.
                    if (topElement == "Info")
                        _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBloeckeCount].NutzdatenHeader.Felder[elementName, ++_zusatzInfoCountNDH].Wert = elementValue;
                    else if (topElement == "ElsterInfo")
                        _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBloeckeCount].NutzdatenHeader.Felder[elementName, ++_zusatzElsterInfoCountNDH].Wert = elementValue;
                }
                else
                {
                    // The Hersteller prefix applies only when Hersteller sits directly under
                    // NutzdatenHeader.
                    if ((_stack.Peek(1) == "Hersteller") && (_stack.Peek(2) == "NutzdatenHeader"))
                        { elementName = "Hersteller." + elementName; }
                    _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBloeckeCount].NutzdatenHeader.Felder[elementName].Wert = elementValue;
                }

                result = true;
            }
            return result;
        }
        
        private bool HandleNutzdaten(string elementName, string elementValue)
        {
            bool result = false;
            if (_elster != null && !String.IsNullOrEmpty(elementValue))
            {
                // Any text child of MetaInformationen goes to the Meta entry at the current
                // _metaCount, whatever the child's own name is.
                if (_stack.Peek(1) == "MetaInformationen")
                {
                    _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBloeckeCount].Nutzdaten.Datenabholung.DatenartBereitstellung["1", _datenartBereitstellungCount]["1", _bereitstellungCount].Felder["Meta", _metaCount].Wert = elementValue;
                }
				else if ((_stack.Peek(1) == "Datenpaket")||(_stack.Peek(1) == "Rueckgabe"))
                {
                    // Text under Datenpaket or Rueckgabe becomes a field named after its element
                    // on the current Bereitstellung. Other Nutzdaten text is not stored, but the
                    // method still returns true.
                    _elster.Datenteil.NutzdatenBloecke["1", _nutzdatenBloeckeCount].Nutzdaten.Datenabholung.DatenartBereitstellung["1", _datenartBereitstellungCount]["1", _bereitstellungCount].Felder[elementName].Wert = elementValue;
                }
                result = true;
            }
            return result;
        }
        		
        /// <summary>
        /// Treats subString as a regex pattern and removes all its matches. The result is kept only
        /// if the pattern no longer matches it. For example, "aab" with pattern "ab" becomes "a",
        /// while "aabb" leaves "ab", which still matches, so the value stays "aabb".
        /// </summary>
        private void RemoveSubString(ref string value, string subString)
		{
			string newValue = String.Empty;
			Regex regex = new Regex(subString);
			newValue = regex.Replace(value, "");
			if (!regex.Match(newValue).Success)
				value = newValue;
		}
		#endregion methodes		
		#region properties		
		/// <summary>
		/// Target object model; it must be set before Parse, because every handler stores nothing
		/// while it is null.
		/// </summary>
		public ElsterLib Elster
		{
			set{_elster = value;}
			get{return _elster;}
		}
		#endregion properties		
	}
}
