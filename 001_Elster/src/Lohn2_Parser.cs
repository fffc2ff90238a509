/*
 * Reads an Elster wage-tax XML record with a forward-only XmlReader and writes its attribute and
 * text values into an ElsterLib that the caller assigns through the Elster property before calling
 * Parse. Parse keeps a stack of the names of open elements. For each start tag, SetCount first
 * advances or resets the block, employee, ELStAM and id counters, then the name is pushed and each
 * attribute goes to HandleAttribute. Text nodes go through HandleStartElement, which picks the
 * transfer header, user-data header or user-data handler from the names on the stack, and end tags
 * pop the stack in HandleEndElement. The shared counters decide which indexed field receives a
 * value, so they only line up when the handlers run in document order within one Parse call.
 */
using System;
using System.Collections.Generic;

using System.Xml;
using System.IO;

using System.Text.RegularExpressions;

namespace Renlarex.Shared.Elster
{
    /// <summary>
    /// Der Parser importiert einen Elster Datensatz und erzeugt
    /// den entsprechenden Datensatz in einer ElsterLib.
    /// Nach dem importieren können einzelne oder alle Felder geändert werden.
    /// </summary>
    internal class Lohn2_Parser
    {
        #region Private Variables
        /// <summary>
        /// StringStack, der zum Parsen des Datensatzes verwendet wird.
        /// </summary>
        private StringStack _stack;

        /// <summary>
        /// Anzahl der verwendeten Nutzdatenblöcke.
        /// </summary>
        private Int32 _nutzdatenBloeckeCount;

        /// <summary>
        /// Anzahl der verwendeten Nutzdatenblöcke -> Protokoll.
        /// </summary>
        private Int32 _nutzdatenBloeckeProtokollCount;

        /// <summary>
        /// Anzahl der verwendeten NdsFehler.
        /// </summary>
        private Int32 _ndsFehlerCount;

        /// <summary>
        /// Anzahl der verwendeten "Info" Nodes in den Zusatz Node des
        /// TransferHeaders.
        /// </summary>
        private Int32 _zusatzInfoCountTH;

        /// <summary>
        /// Anzahl der verwendeten "ElsterInfo" Nodes in den Zusatz Node des
        /// TransferHeaders.
        /// </summary>
        private Int32 _zusatzElsterInfoCountTH;

        /// <summary>
        /// Anzahl der verwendeten "Info" Nodes in den Zusatz Node des
        /// NutzdatenHeaders.
        /// </summary>
        private Int32 _zusatzInfoCountNDH;

        /// <summary>
        /// Anzahl der verwendeten "ElsterInfo" Nodes in den Zusatz Node des
        /// NutzdatenHeaders.
        /// </summary>
        private Int32 _zusatzElsterInfoCountNDH;

        /// <summary>
        /// Anzahl der verwendeten Id Nodes in der Datenabholung.
        /// </summary>
        private Int32 _idAnfrageCount;

        /// <summary>
        /// Anzahl der verwendeten ELStAM Nodes.
        /// </summary>
        private Int32 _elstamCount;

        /// <summary>
        /// Anzahl der verwendeten Arbeitnehmer Nodes.
        /// </summary>
        private Int32 _lstkCount;

        /// <summary>
        /// Anzahl der verwendeten Arbeitnehmer (Steuerklasse) Nodes.
        /// </summary>
        private Int32 _arbeitnehmerAnAbUmCount;

        /// <summary>
        /// Verwendete ELster Lib.
        /// </summary>
        private ElsterLib _elster;

        /// <summary>
        /// Steueramt.
        /// </summary>
        private String _taxType;

        /// <summary>
        /// Steuernummer.
        /// </summary>
        private String _taxNumber;

        /// <summary>
        /// Seperator für Dezimalzahlen.
        /// </summary>
        private String _decimalSeperator = String.Empty;

        /// <summary>
        /// Seperator für 1000er.
        /// </summary>
        private String _thousanderSeperator = String.Empty;
        #endregion Private Variables

        #region DefaultConstructor
        /// <summary>
        /// Konstruktor.
        /// </summary>
        public Lohn2_Parser()
        {

        }
        #endregion DefaultConstructor

        #region PrivateFunctions
        /// <summary>
        /// Initialisiert alle Counts wieder auf 0.
        /// </summary>
        private void InitVariables()
        {
            // Resets every counter so the indexed writes of a new Parse call start from zero
            // rather than continuing after the previous record. Counters are advanced before their
            // first use, so the first counted element of a kind ends up at index 1.
            _nutzdatenBloeckeCount = 0;
            _nutzdatenBloeckeProtokollCount = 0;
            _ndsFehlerCount = 0;
            _zusatzInfoCountTH = 0;
            _zusatzElsterInfoCountTH = 0;
            _zusatzInfoCountNDH = 0;
            _zusatzElsterInfoCountNDH = 0;
            _idAnfrageCount = 0;
            _elstamCount = 0;
            _lstkCount = 0;
            _arbeitnehmerAnAbUmCount = 0;
        }
        #endregion PrivateFunctions

        #region Parse
        /// <summary>
        /// Parst einen ElsterStatistik Datensatz.
        /// </summary>
        /// <param name="xmlString">Zu parsender Elster Statistik (Lohn)
        /// Datensatz.</param>
        /// <returns>Gibt true wenn der Datensatz erfolgreich geparst wurde.
        /// </returns>
        public Boolean Parse(String xmlString)
        {
            // Parse reports only the result of the last handler call, not a summary of all writes.
            // If the root element has an end tag, the last call is HandleEndElement, which returns
            // true, so the value says little about whether any field was filled.
            Boolean retVal = false;
            // The ignore settings drop comments, processing instructions and insignificant
            // whitespace. CDATA and other node types not named in the switch below fall through
            // and are ignored.
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.IgnoreComments = true;
            settings.IgnoreProcessingInstructions = true;
            settings.IgnoreWhitespace = true;
            // Reads from an in-memory StringReader. Malformed XML makes reader.Read throw an
            // XmlException, which Parse does not catch, and fields written before that point stay
            // in the ElsterLib.
            XmlReader reader = XmlReader.Create(new StringReader(xmlString),
                settings);

            // All the work, including stack creation and counter resets, happens only inside this
            // block.
            if (reader != null)
            {
                // A fresh stack per call keeps names left over from an earlier, aborted parse from
                // shifting the parent lookups of this one.
                _stack = new StringStack();
                InitVariables();

                //Für XML mit einem Nutzdatenblock:
                _nutzdatenBloeckeCount = 0;
                _nutzdatenBloeckeProtokollCount = 0;
                _arbeitnehmerAnAbUmCount = 0;

                String strElementName = String.Empty;
  
                // Each Read moves to the next node in document order. The handlers depend on that
                // order, because counters advanced at a start tag are then used by the attributes
                // and text of the same subtree.
                while (reader.Read())
                {
                    XmlNodeType nType = reader.NodeType;

                    switch (nType)
                    {
                        case XmlNodeType.Element:
                            // Kept across iterations, because a text node belongs to the element
                            // opened last; HandleStartElement receives this name as the owner of
                            // the text.
                            strElementName = reader.Name;

                            // SetCount runs before the push, so inside it Peek(0) is the parent of
                            // the new element, not the element itself. Its test for returned
                            // blocks under the protocol depends on this.
                            SetCount(strElementName);
                            
                            // After the push, Peek(0) is this element, which HandleAttribute
                            // treats as the owner of the attributes that follow.
                            _stack.Push(strElementName);

                            // Attributes are visited by position in the order the reader reports
                            // them, which matters for the idnr numbering in HandleAttribute.
                            for (Int32 x = 0; x < reader.AttributeCount; x++)
                            {
                                reader.MoveToAttribute(x);

                                // Only the last attribute's result survives, and HandleAttribute
                                // returns true in every case.
                                retVal = HandleAttribute(reader.Name, reader.Value);
                            }
                            // Moves the reader from the last attribute back to the element, so
                            // IsEmptyElement and the next Read refer to the element node.
                            reader.MoveToElement();
                            // A self-closing element produces no EndElement node, so its name is
                            // popped here. Without this pop the name would stay on the stack, and
                            // every later parent lookup would be one level off.
                            if (reader.IsEmptyElement) _stack.Pop();
                            break;
                        case XmlNodeType.Text:
                            // The value is passed as the reader reports it, with entities already
                            // resolved, together with the name of the element opened last.
                            retVal = HandleStartElement(strElementName,
                                reader.Value);
                            break;
                        case XmlNodeType.EndElement:
                            // HandleEndElement uses the closing tag's name to pop the stack down
                            // to and including the matching entry.
                            retVal = HandleEndElement(reader.Name);
                            break;
                    }
                }

                reader.Close();
            }
            
            return retVal;
        }
        #endregion Parse

        #region SetCount
        /// <summary>
        /// Zählt die Anzahl der Nutzdatenblöcke, Arbeitnehmer und 
        /// LohnsteuerKenn Nodes.
        /// </summary>
        /// <param name="elementName">Name des zuletzt geparsten Elements.
        /// </param>
        private void SetCount(String elementName)
        {
            // Wenn die Nutzdatenblöcke aus einem Protokoll Node stammen.
            if (elementName == ElsterConstants.NAME_NUTZDATENBLOCK
                && _stack.Peek(0) == ElsterConstants.PRC_DATENTEIL
                && _stack.Peek(1) == ElsterConstants.PRC_NAME)
            {
                // A Nutzdatenblock directly under the protocol's Datenteil is a returned block,
                // counted separately from request blocks. Its error counter restarts, so each
                // returned block numbers its errors from 1. For example, returned blocks with
                // three errors and one error give indexes 1 to 3 in the first block and index 1 in
                // the second.
                _nutzdatenBloeckeProtokollCount++;
                _ndsFehlerCount = 0;
            }
            else if (elementName == ElsterConstants.LST_NAME_NDSFEHLER)
            {
                // Counts the error entries inside the current returned block. It is reset only
                // when the next returned block starts or when Parse begins.
                _ndsFehlerCount++;
            }
            // Wenn die Nutzdatenblöcke aus einem Nutzdaten Block stammen.
            else if (elementName == ElsterConstants.NAME_NUTZDATENBLOCK)
            {
                // A request block starts. The employee counter, the Anfrage id counter and the
                // header Zusatz counters restart, so each block numbers its own entries from 1.
                // The ELStAM counter is reset only when an employee element starts.
                _nutzdatenBloeckeCount++;
                _lstkCount = 0;
                _idAnfrageCount = 0;
                _zusatzInfoCountNDH = 0;
                _zusatzElsterInfoCountNDH = 0;
            }
            else if (elementName
                == ElsterConstants.LST_NAME_ARBEITNEHMERANMELDEN_REQUEST
                || elementName
                == ElsterConstants.LST_NAME_ARBEITNEHMERABMELDEN_REQUEST
                || elementName
                == ElsterConstants.LST_NAME_DATENUEBERMITTLERWECHSEL_REQUEST)
            {
                // Registration, deregistration and change-of-transmitter requests each open one
                // employee entry under LStKen. The ELStAM counter restarts, so the ELStAM elements
                // inside are numbered 1, 2, … per employee. Because this is an else-if chain, each
                // element advances at most one counter.
                _lstkCount++;
                _elstamCount = 0;
            }
            // Wenn die Arbeitnehmer aus einer Statusmeldung stammen.
            else if (elementName
                == ElsterConstants.LST_NAME_AEM_ARBEITNEHMERAB
                || elementName
                == ElsterConstants.LST_NAME_AEM_ARBEITNEHMERAN
                || elementName
                == ElsterConstants.LST_NAME_AEM_ARBEITNEHMERUM)
            {
                // Status-message employee elements only reset the ELStAM counter and do not
                // advance the employee counter. Their data stays in the current LStKen entry, and
                // HandleAttribute numbers them by their idnr attribute instead.
                _elstamCount = 0;
            }
            // Wenn die Arbeitnehmer aus einer Request stammen.
            else if (elementName.Contains(ElsterConstants.LST_NAME_ARBEITNEHMER))
            {
                // Any other element whose name contains the employee name opens a new employee
                // entry. This is a substring test, so it has to stay below the exact-name branches
                // above it.
                _lstkCount++;
                _elstamCount = 0;
            }
            // Wenn die Ids aus einem Datenabholung Request stammen.
            else if (elementName == ElsterConstants.LST_NAME_ID)
            {
                // Each Id element in the Anfrage gets the next index. HandleAttribute and
                // HandleNutzdaten then write that element's attributes and text under this same
                // index.
                _idAnfrageCount++;
            }
            // Wenn die ELStAM Nodes aus einem Arbeitnehmer oder einem Protokoll
            // stammen.
            else if (elementName.IndexOf(ElsterConstants.LST_NAME_ELSTAM) >= 0)
            {
                // Matched by substring, so any element whose name contains the ELStAM name
                // advances the counter. The counter restarts with each employee element.
                _elstamCount++;
            }
        }
        #endregion SetCount

        #region HandleAttribute
        /// <summary>
        /// Liest alle Attribute eines Node ein und ordnet sie dem entsprechenden
        /// Feld in ElsterLib zu.
        /// </summary>
        /// <param name="elementName">Name des Attributes.</param>
        /// <param name="elementValue">Wert des Attributes.</param>
        /// <returns>Gibt true wenn Attribut erfolgreich geparst.</returns>
        private Boolean HandleAttribute(String elementName,
            String elementValue)
        {
            // With no ElsterLib assigned nothing is written, but the method still returns true.
            if (_elster != null)
            {
                // Empty attribute values are skipped, so the existing field value stays unchanged.
                if (String.IsNullOrEmpty(elementValue) == false)
                {
                    // The element that carries the attribute is on top of the stack, and Peek(1)
                    // and Peek(2) are its parent and grandparent. They tell apart elements that
                    // share a name in different parts of the record. Only the first matching
                    // branch of the else-if chain writes, so exact name comparisons sit above the
                    // broader IndexOf tests that could also match.
                    String parent = _stack.Peek(0).ToString();

                    //Wenn es sich um den TransferHeader handelt.
                    if (parent == ElsterConstants.TH_NAME)
                    {
                        // Attributes of the TransferHeader element itself go into the field named
                        // after it, keyed by attribute name.
                        _elster.TransferHeader
                            .Felder[ElsterConstants.TH_NAME]
                            .Eigenschaften[elementName]
                            .Wert = elementValue;
                    }
                    else if (parent == ElsterConstants.TH_EINZEL_NAME
                        && _stack.Peek(1) == ElsterConstants.TH_NAME)
                    {
                        // Only the Einzel child directly under the TransferHeader matches; an
                        // element with the same name elsewhere falls through to later branches.
                        _elster.TransferHeader.Felder[ElsterConstants.TH_EINZEL_NAME]
                            .Eigenschaften[elementName].Wert = elementValue;
                    }
                    //Wenn es sich um den NutzdatenHeader handelt.
                    else if (parent == ElsterConstants.NDH_NAME)
                    {
                        // Header attributes go to the request block selected by
                        // _nutzdatenBloeckeCount, which SetCount advanced when the enclosing
                        // Nutzdatenblock started.
                        _elster.Datenteil
                        .NutzdatenBloecke[ElsterConstants.ONE, _nutzdatenBloeckeCount]
                            .NutzdatenHeader
                            .Felder[ElsterConstants.NDH_NAME]
                            .Eigenschaften[elementName]
                            .Wert = elementValue;
                    }
                    else if (parent == ElsterConstants.NDH_EINZEL_NAME
                        && _stack.Peek(1) == ElsterConstants.NDH_NAME)
                    {
                        _elster.Datenteil
                        .NutzdatenBloecke[ElsterConstants.ONE,
                            _nutzdatenBloeckeCount]
                            .NutzdatenHeader
                            .Felder[ElsterConstants.NDH_EINZEL_NAME]
                            .Eigenschaften[elementName]
                            .Wert = elementValue;
                    }
                    //Wenn es sich um die Nutzdaten mit einer Laa oder Laal Anmeldung handelt.
                    //Laa.
                    else if (parent
                        == ElsterConstants.LST_NAME_ARBEITNEHMERANMELDEN_REQUEST
                        && _stack.Peek(1) == ElsterConstants.LST_NUTZDATEN_NAME)
                    {
                        // Goes to the LStKen entry selected by _lstkCount. SetCount advanced that
                        // counter when this request element started, so each request element fills
                        // its own entry.
                        _elster.Datenteil
                            .NutzdatenBloecke[ElsterConstants.ONE,
                                _nutzdatenBloeckeCount]
                            .Nutzdaten
                            .LStKen[ElsterConstants.ONE,
                                _lstkCount]
                            .Felder[ElsterConstants.LST_NAME_ARBEITNEHMERANMELDEN_REQUEST]
                            .Eigenschaften[elementName]
                            .Wert = elementValue;
                    }
                    //Laal.
                    else if (parent
                        == ElsterConstants.LST_NAME_ARBEITNEHMERABMELDEN_REQUEST
                        && _stack.Peek(1) == ElsterConstants.LST_NUTZDATEN_NAME)
                    {
                        _elster.Datenteil
                            .NutzdatenBloecke[ElsterConstants.ONE,
                                _nutzdatenBloeckeCount]
                            .Nutzdaten
                            .LStKen[ElsterConstants.ONE, _lstkCount]
                            .Felder[ElsterConstants.LST_NAME_ARBEITNEHMERABMELDEN_REQUEST]
                            .Eigenschaften[elementName]
                            .Wert = elementValue;
                    }
                    //DUEA.
                    else if (parent
                        == ElsterConstants.LST_NAME_DATENUEBERMITTLERWECHSEL_REQUEST
                        && _stack.Peek(1) == ElsterConstants.LST_NUTZDATEN_NAME)
                    {
                        _elster.Datenteil
                            .NutzdatenBloecke[ElsterConstants.ONE,
                                _nutzdatenBloeckeCount]
                            .Nutzdaten
                            .LStKen[ElsterConstants.ONE,
                                _lstkCount]
                            .Felder[ElsterConstants.LST_NAME_DATENUEBERMITTLERWECHSEL_REQUEST]
                            .Eigenschaften[elementName]
                            .Wert = elementValue;
                    }
                    //Wenn es sich um die Nutzdaten mit einem ArbeitnehmerAn bzw.
                    //ArbeitnehmerUm handelt.
                    else if (parent == ElsterConstants.LST_NAME_AEM_ARBEITNEHMERAN
                        || parent == ElsterConstants.LST_NAME_AEM_ARBEITNEHMERAB
                        || parent == ElsterConstants.LST_NAME_AEM_ARBEITNEHMERUM)
                    {
                        //Wenn es sich um idnr handelt, den Count erhöhen.
                        //Ansonsten würden alle Attributes mit dem Namen idnr überschrieben.
                        if(elementName == ElsterConstants.LST_NAME_IDNR)
                        {
                            // The counter advances when the idnr attribute arrives, so idnr and
                            // the attributes after it on the same element land at the new index.
                            // Attributes placed before idnr on that element are written at the
                            // previous index. The counter is reset only when Parse starts, so
                            // numbering continues across blocks and LStKen entries.
                            _arbeitnehmerAnAbUmCount++;
                        }

                        // All three status-message kinds share one indexed employee field per
                        // LStKen entry, told apart only by this running index.
                        _elster.Datenteil
                            .NutzdatenBloecke[ElsterConstants.ONE,
                                _nutzdatenBloeckeCount]
                            .Nutzdaten
                            .LStKen[ElsterConstants.ONE,
                                _lstkCount]
                            .Felder[ElsterConstants.LST_NAME_ARBEITNEHMER
                                , _arbeitnehmerAnAbUmCount]
                                .Eigenschaften[elementName]
                                .Wert = elementValue;
                    }
                    //Wenn es sich um die Nutzdaten mit einem Datenabholung Request handelt.
                    else if (parent == ElsterConstants.LST_NAME_DATENABHOLUNG
                        && _stack.Peek(1) == ElsterConstants.LST_NUTZDATEN_NAME)
                    {
                        // Matches Datenabholung only when it sits directly under Nutzdaten.
                        _elster.Datenteil
                            .NutzdatenBloecke[ElsterConstants.ONE,
                                _nutzdatenBloeckeCount]
                            .Nutzdaten.Datenabholung
                            .Felder[ElsterConstants.LST_NAME_DATENABHOLUNG]
                            .Eigenschaften[elementName]
                            .Wert = elementValue;
                    }
                    else if (parent == ElsterConstants.LST_NAME_ANFRAGE
                        && _stack.Peek(1) == ElsterConstants.LST_NAME_DATENABHOLUNG)
                    {
                        _elster.Datenteil
                            .NutzdatenBloecke[ElsterConstants.ONE, _nutzdatenBloeckeCount]
                            .Nutzdaten.Datenabholung
                            .Felder[ElsterConstants.LST_NAME_ANFRAGE]
                            .Eigenschaften[elementName]
                            .Wert = elementValue;
                    }
                    else if (parent == ElsterConstants.LST_NAME_ID
                        && _stack.Peek(1) == ElsterConstants.LST_NAME_ANFRAGE)
                    {
                        // Attributes of each Id under Anfrage are stored at the index SetCount
                        // gave that Id, under the combined key Anfrage.Id. For example, the third
                        // Id element in a block writes to index 3.
                        _elster.Datenteil
                            .NutzdatenBloecke[ElsterConstants.ONE,
                            _nutzdatenBloeckeCount]
                            .Nutzdaten.Datenabholung
                            .Felder[ElsterConstants.LST_NAME_ANFRAGE + "."
                            + ElsterConstants.LST_NAME_ID,
                            _idAnfrageCount].Eigenschaften[elementName].Wert
                            = elementValue;

                        // The id attribute is also copied into the field's own value, so a caller
                        // can read the id without looking into its properties.
                        if (elementName == "id")
                        {
                            _elster.Datenteil
                            .NutzdatenBloecke[ElsterConstants.ONE,
                                _nutzdatenBloeckeCount]
                                .Nutzdaten.Datenabholung
                                .Felder[ElsterConstants.LST_NAME_ANFRAGE + "."
                                + ElsterConstants.LST_NAME_ID, _idAnfrageCount].
                                Wert = elementValue;
                        }
                    }
                    //Abholung
                    //Wenn es sich um die Nutzdaten mit einem Datenabholung Request handelt.
                    else if (parent.IndexOf(
                        ElsterConstants.LST_NAME_AENDERUNGSLISTE) >= 0)
                    {
                        // Any parent whose name contains the change-list name matches. The field
                        // has no index, so a later such element replaces properties with the same
                        // attribute name written by an earlier one.
                        _elster.Datenteil
                            .NutzdatenBloecke[ElsterConstants.ONE,
                                _nutzdatenBloeckeCount]
                            .Nutzdaten.Datenabholung
                            .Felder[ElsterConstants.LST_NAME_AENDERUNGSLISTE]
                            .Eigenschaften[elementName]
                            .Wert = elementValue;
                    }
                    else if (parent.IndexOf(
                        ElsterConstants.LST_NAME_ARBEITGEBER) >= 0)
                    {
                        // Writes to a single unindexed employer field of the current block's
                        // Datenabholung, found by substring match on the parent.
                        _elster.Datenteil
                            .NutzdatenBloecke[ElsterConstants.ONE,
                                _nutzdatenBloeckeCount]
                            .Nutzdaten.Datenabholung
                            .Felder[ElsterConstants.LST_NAME_ARBEITGEBER]
                            .Eigenschaften[elementName]
                            .Wert = elementValue;
                    }
                    else if ((parent.IndexOf(
                        ElsterConstants.LST_NAME_VERFAHRENSHINWEIS) >= 0)
                        && _stack.Peek(1).IndexOf(
                            ElsterConstants.LST_NAME_ARBEITGEBER) >= 0
                        || ((parent.IndexOf(
                            ElsterConstants.NDE_NAME_VERFAHRENSHINWEIS) >= 0)
                        && _stack.Peek(1).IndexOf(
                            ElsterConstants.LST_NAME_ARBEITGEBER) >= 0))
                    {
                        // Either notice variant directly under an employer element is stored under
                        // the key employer.notice. The key is always built with the LST constant,
                        // so both variants share one field.
                        _elster.Datenteil
                            .NutzdatenBloecke[ElsterConstants.ONE,
                                _nutzdatenBloeckeCount]
                            .Nutzdaten.Datenabholung
                            .Felder[ElsterConstants.LST_NAME_ARBEITGEBER
                                + "." + ElsterConstants.LST_NAME_VERFAHRENSHINWEIS]
                            .Eigenschaften[elementName]
                            .Wert = elementValue;
                    }
                    else if ((parent.IndexOf(
                        ElsterConstants.NDE_NAME_STEUERNUMMERNHINWEIS) >= 0
                        && ((_stack.Peek(1)).IndexOf(
                            ElsterConstants.LST_NAME_ARBEITGEBER) >= 0)))
                    {
                        // Tax-number notices under an employer go to their own combined key,
                        // separate from the notice field above.
                        _elster.Datenteil
                            .NutzdatenBloecke[ElsterConstants.ONE,
                                _nutzdatenBloeckeCount]
                            .Nutzdaten.Datenabholung
                            .Felder[ElsterConstants.LST_NAME_ARBEITGEBER
                                + "." + ElsterConstants.NDE_NAME_STEUERNUMMERNHINWEIS]
                            .Eigenschaften[elementName]
                            .Wert = elementValue;
                    }
                    else if (parent == ElsterConstants.LST_NAME_ABHOLUNG
                        && _stack.Peek(1) == ElsterConstants.LST_NAME_DATENABHOLUNG)
                    {
                        _elster.Datenteil
                            .NutzdatenBloecke[ElsterConstants.ONE,
                                _nutzdatenBloeckeCount].Nutzdaten.Datenabholung.
                            Felder[ElsterConstants.LST_NAME_ABHOLUNG].
                            Eigenschaften[elementName].Wert = elementValue;
                    }
                    //Wenn es sich um die Nutzdaten mit einem Protokoll Node handelt.
                    else if (parent == ElsterConstants.PRC_NAME
                        && _stack.Peek(1) == ElsterConstants.PRC_DATENPAKET_NAME)
                    {
                        _elster.Datenteil
                            .NutzdatenBloecke[ElsterConstants.ONE,
                                _nutzdatenBloeckeCount]
                            .Nutzdaten.Protokoll.Felder[ElsterConstants.PRC_NAME]
                            .Eigenschaften[elementName].Wert = elementValue;
                    }
                    else if (parent == ElsterConstants.PRC_DATENTEIL
                        && _stack.Peek(1) == ElsterConstants.PRC_NAME)
                    {
                        _elster.Datenteil
                            .NutzdatenBloecke[ElsterConstants.ONE,
                                _nutzdatenBloeckeCount]
                            .Nutzdaten.Protokoll.Datenteil
                            .Felder[ElsterConstants.PRC_DATENTEIL_NAME]
                            .Eigenschaften[elementName].Wert = elementValue;
                    }
                    else if (parent == ElsterConstants.NAME_NUTZDATENBLOCK
                        && _stack.Peek(1) == ElsterConstants.PRC_DATENTEIL
                        && _stack.Peek(2) == ElsterConstants.PRC_NAME)
                    {
                        // Attributes of a returned block go into the protocol's own block list at
                        // the index SetCount assigned. The outer request block is still selected
                        // by _nutzdatenBloeckeCount.
                        _elster.Datenteil
                            .NutzdatenBloecke[ElsterConstants.ONE,
                                _nutzdatenBloeckeCount]
                            .Nutzdaten.Protokoll
                            .NutzdatenBloecke[ElsterConstants.ONE,
                                _nutzdatenBloeckeProtokollCount]
                            .Felder[ElsterConstants.NAME_NUTZDATENBLOCK]
                            .Eigenschaften[elementName].Wert = elementValue;
                    }
                    else if (parent == ElsterConstants.LST_NAME_NDSFEHLER)
                    {
                        // Error attributes are stored per returned block and per error number,
                        // both counted by SetCount.
                        _elster.Datenteil
                            .NutzdatenBloecke[ElsterConstants.ONE,
                                _nutzdatenBloeckeCount]
                            .Nutzdaten.Protokoll
                            .NutzdatenBloecke[ElsterConstants.ONE,
                                _nutzdatenBloeckeProtokollCount]
                            .Felder[ElsterConstants.LST_NAME_NDSFEHLER,
                                _ndsFehlerCount]
                            .Eigenschaften[elementName].Wert = elementValue;
                    }
                    //Wenn es sich um einen Arbeitnehmer Node handelt.
                    //(aus dem Nutzdatenblock, aus der Statusmeldung oder aus der
                    //Abholung).
                    else if (parent.IndexOf(
                        ElsterConstants.LST_NAME_ARBEITNEHMER) >= 0)
                    {
                        // Reached only after the exact status-message names above have failed.
                        // Every other element whose name contains the employee name writes to the
                        // same unindexed employee field of the current LStKen entry.
                        _elster.Datenteil
                            .NutzdatenBloecke[ElsterConstants.ONE,
                                _nutzdatenBloeckeCount]
                            .Nutzdaten.LStKen[ElsterConstants.ONE,
                                _lstkCount]
                            .Felder[ElsterConstants.LST_NAME_ARBEITNEHMER]
                            .Eigenschaften[elementName].Wert = elementValue;
                    }
                    //Wenn es sich um einen ELSTAM Node handelt.
                    else if (parent.IndexOf(
                        ElsterConstants.LST_NAME_ELSTAM) >= 0)
                    {
                        // ELStAM attributes go to the current employee's entry at the ELStAM
                        // index. A parent whose name contains both the employee name and the
                        // ELStAM name is already caught by the employee branch above.
                        _elster.Datenteil
                            .NutzdatenBloecke[ElsterConstants.ONE,
                                _nutzdatenBloeckeCount]
                            .Nutzdaten.LStKen[ElsterConstants.ONE,
                                _lstkCount]
                            .Felder[ElsterConstants.LST_NAME_ELSTAM,
                                _elstamCount]
                            .Eigenschaften[elementName].Wert =
                            elementValue;
                    }
                    else if (parent.IndexOf(
                        ElsterConstants.LST_NAME_STEUERKLASSE) >= 0)
                    {
                        // Children of ELStAM, such as the tax class, are keyed ELStAM.name and
                        // reuse the ELStAM index, so they line up with the ELStAM element they
                        // belong to.
                        _elster.Datenteil
                            .NutzdatenBloecke[ElsterConstants.ONE,
                                _nutzdatenBloeckeCount]
                            .Nutzdaten.LStKen[ElsterConstants.ONE,
                                _lstkCount]
                            .Felder[ElsterConstants.LST_NAME_ELSTAM + "."
                                + ElsterConstants.LST_NAME_STEUERKLASSE,
                                _elstamCount]
                            .Eigenschaften[elementName].Wert
                            = elementValue;
                    }
                    else if (parent.IndexOf(
                        ElsterConstants.LST_NAME_KINDERFREIBETRAG) >= 0)
                    {
                        // The chain stops at the first match, so this substring test must stay
                        // above any broader test that the same name would also satisfy.
                        _elster.Datenteil
                            .NutzdatenBloecke[ElsterConstants.ONE,
                                _nutzdatenBloeckeCount]
                            .Nutzdaten.LStKen[ElsterConstants.ONE,
                                _lstkCount]
                            .Felder[ElsterConstants.LST_NAME_ELSTAM + "."
                                + ElsterConstants.LST_NAME_KINDERFREIBETRAG,
                                _elstamCount]
                            .Eigenschaften[elementName].Wert
                            = elementValue;
                    }
                    else if (parent.IndexOf(
                        ElsterConstants.LST_NAME_FREIBETRAG) >= 0)
                    {
                        _elster.Datenteil
                            .NutzdatenBloecke[ElsterConstants.ONE,
                                _nutzdatenBloeckeCount]
                            .Nutzdaten.LStKen[ElsterConstants.ONE,
                                _lstkCount]
                            .Felder[ElsterConstants.LST_NAME_ELSTAM + "."
                                + ElsterConstants.LST_NAME_FREIBETRAG,
                                _elstamCount]
                            .Eigenschaften[elementName].Wert = elementValue;
                    }
                    else if (parent.IndexOf(
                        ElsterConstants.LST_NAME_KIRCHENSTEUER) >= 0
                        && parent.IndexOf(
                            ElsterConstants.LST_NAME_KIRCHENSTEUER_EHEGATTE) == -1
                        && parent.IndexOf(
                            ElsterConstants.LST_NAME_KIRCHENSTEUER_PARTNER) == -1)
                    {
                        // Names containing the spouse or partner church-tax variants are excluded
                        // here, so they reach their own branches below whatever the order.
                        _elster.Datenteil
                            .NutzdatenBloecke[ElsterConstants.ONE,
                                _nutzdatenBloeckeCount]
                            .Nutzdaten.LStKen[ElsterConstants.ONE,
                                _lstkCount]
                            .Felder[ElsterConstants.LST_NAME_ELSTAM + "."
                                + ElsterConstants.LST_NAME_KIRCHENSTEUER,
                                _elstamCount]
                            .Eigenschaften[elementName].Wert = elementValue;
                    }
                    else if (parent.IndexOf(
                        ElsterConstants.LST_NAME_KIRCHENSTEUER_EHEGATTE) >= 0)
                    {
                        // Spouse church-tax attributes get their own ELStAM-prefixed key, indexed
                        // like the other ELStAM children.
                        _elster.Datenteil
                            .NutzdatenBloecke[ElsterConstants.ONE,
                                _nutzdatenBloeckeCount]
                            .Nutzdaten.LStKen[ElsterConstants.ONE,
                                _lstkCount]
                            .Felder[ElsterConstants.LST_NAME_ELSTAM + "."
                                + ElsterConstants.LST_NAME_KIRCHENSTEUER_EHEGATTE,
                                _elstamCount]
                            .Eigenschaften[elementName].Wert = elementValue;
                    }
                    else if (parent.IndexOf(
                        ElsterConstants.LST_NAME_KIRCHENSTEUER_PARTNER) >= 0)
                    {
                        _elster.Datenteil
                            .NutzdatenBloecke[ElsterConstants.ONE,
                                _nutzdatenBloeckeCount]
                            .Nutzdaten.LStKen[ElsterConstants.ONE,
                                _lstkCount]
                            .Felder[ElsterConstants.LST_NAME_ELSTAM + "."
                                + ElsterConstants.LST_NAME_KIRCHENSTEUER_EHEGATTE,
                                _elstamCount]
                            .Eigenschaften[elementName].Wert = elementValue;

                        _elster.Datenteil
                            .NutzdatenBloecke[ElsterConstants.ONE,
                                _nutzdatenBloeckeCount]
                            .Nutzdaten.LStKen[ElsterConstants.ONE,
                                _lstkCount]
                            .Felder[ElsterConstants.LST_NAME_ELSTAM + "."
                                + ElsterConstants.LST_NAME_KIRCHENSTEUER_PARTNER,
                                _elstamCount]
                            .Eigenschaften[elementName].Wert = elementValue;
                    }
                    else if (parent == ElsterConstants.AEM_HINZUR)
                    {
                        // An exact match on the name, unlike the substring tests around it,
                        // indexed by the current ELStAM number.
                        _elster.Datenteil
                            .NutzdatenBloecke[ElsterConstants.ONE,
                                _nutzdatenBloeckeCount]
                            .Nutzdaten.LStKen[ElsterConstants.ONE,
                                _lstkCount]
                            .Felder[ElsterConstants.LST_NAME_ELSTAM + "."
                                + ElsterConstants.AEM_HINZUR,
                                _elstamCount]
                            .Eigenschaften[elementName].Wert = elementValue;
                    }
                    else if (parent.IndexOf(
                        ElsterConstants.LST_NAME_FAKTOR) >= 0)
                    {
                        // Factor attributes use the ELStAM-prefixed key and the current ELStAM
                        // index.
                        _elster.Datenteil
                            .NutzdatenBloecke[ElsterConstants.ONE,
                                _nutzdatenBloeckeCount]
                            .Nutzdaten.LStKen[ElsterConstants.ONE, _lstkCount]
                            .Felder[ElsterConstants.LST_NAME_ELSTAM + "."
                                + ElsterConstants.LST_NAME_FAKTOR,
                                _elstamCount]
                            .Eigenschaften[elementName].Wert = elementValue;
                    }
                    else if ((parent.IndexOf(
                        ElsterConstants.LST_NAME_VERFAHRENSHINWEIS) >= 0)
                        && _stack.Peek(1).IndexOf(
                            ElsterConstants.LST_NAME_ARBEITNEHMER) >= 0 ||
                    ((parent.IndexOf(
                        ElsterConstants.NDE_NAME_AN_VERFAHRENSHINWEIS) >= 0)
                        && _stack.Peek(1).IndexOf(
                            ElsterConstants.LST_NAME_ARBEITNEHMER) >= 0 ||
                    (parent.IndexOf(
                        ElsterConstants.LST_NAME_VERFAHRENSHINWEIS) >= 0)
                        && _stack.Peek(1).IndexOf(
                        ElsterConstants.LST_NAME_AENDERUNGSLISTE) >= 0))
                    {
                        // Employee notices and change-list notices write to one unindexed notice
                        // field of the current LStKen entry. When several notices carry the same
                        // attribute, the last one's value remains.
                        _elster.Datenteil
                            .NutzdatenBloecke[ElsterConstants.ONE,
                                _nutzdatenBloeckeCount]
                            .Nutzdaten.LStKen[ElsterConstants.ONE,
                                _lstkCount]
                            .Felder[ElsterConstants.LST_NAME_VERFAHRENSHINWEIS]
                            .Eigenschaften[elementName].Wert = elementValue;
                    }
                    else if (parent == ElsterConstants.LST_NAME_EMPFANGSBESTAETIGUNG
                        && _stack.Peek(1) == ElsterConstants.LST_NAME_DATENABHOLUNG)
                    {
                        // Matches the receipt confirmation only when it sits directly under
                        // Datenabholung.
                        _elster.Datenteil
                            .NutzdatenBloecke[ElsterConstants.ONE,
                                _nutzdatenBloeckeCount]
                            .Nutzdaten.Datenabholung
                            .Felder[ElsterConstants.LST_NAME_EMPFANGSBESTAETIGUNG]
                            .Eigenschaften[elementName]
                            .Wert = elementValue;
                    }
                }
            }

            // Returns true even when no branch matched; unmatched attributes are ignored without
            // notice.
            return true;
        }
        #endregion HandleAttribute

        #region HandleEndElement
        /// <summary>
        /// Entfernt den Wert des aktuellen Elements vom Stack.
        /// </summary>
        /// <param name="elementName">Name des Elements.</param>
        /// <returns>Gibt true wenn das Element erfolgreich geparst wurde.</returns>
        private Boolean HandleEndElement(String elementName)
        {
            // The top of the stack before popping; for balanced XML this is the element being
            // closed.
            String peek = _stack.Peek(0).ToString();

            // When the Datenteil element is closed, the request block counter is set to 1, so any
            // block-indexed write after the Datenteil targets the first block.
            if (peek == ElsterConstants.DATENSATZ_DATENTEIL)
            {
                _nutzdatenBloeckeCount = 1;
            }

            // Pops any entries above the closing element. Self-closing elements are already popped
            // in Parse, so for well-formed input this loop normally does not run.
            while (peek != elementName)
            {
                _stack.Pop();
                
                peek = _stack.Peek(0).ToString();
            }

            // Removes the closing element itself.
            _stack.Pop();

            return true;
        }
        #endregion HandleEndElement

        #region HandleStartElement
        /// <summary>
        /// Handling aller Start Elemente einer XML-Datei
        /// </summary>
        /// <param name="elementName">Elementname</param>
        /// <param name="elementValue">Elementvalue</param>
        /// <returns>true wenn alles ok</returns>
        private Boolean HandleStartElement(String elementName,
            String elementValue)
        {
            // Stays false when no ElsterLib is assigned, when the text is empty, or when the stack
            // holds none of the three section names.
            Boolean retVal = false;
            if (_elster != null)
            {
                if (String.IsNullOrEmpty(elementValue) == false)
                {
                    //Wenn es sich um den Transferheader handelt.
                    if (_stack.Contains(ElsterConstants.TH_NAME)
                        && !_stack.Contains(ElsterConstants.NDH_NAME)
                        && !_stack.Contains(ElsterConstants.LST_NUTZDATEN_NAME))
                    {
                        // The three conditions exclude one another, so at most one handler runs
                        // per text node. The transfer header applies only while neither the
                        // user-data header nor the user data is open, and the header applies only
                        // while the user data is not open.
                        retVal = HandleTransferHeader(elementName, elementValue);
                    }
                    //Der Nutzdatenheader.
                    if (_stack.Contains(ElsterConstants.NDH_NAME)
                        && !_stack.Contains(ElsterConstants.LST_NUTZDATEN_NAME))
                    {
                        // Text inside the user-data header but outside the user data.
                        retVal = HandleNutzdatenHeader(elementName,
                            elementValue);
                    }
                    //Die Nutzdaten.
                    if (_stack.Contains(ElsterConstants.LST_NUTZDATEN_NAME))
                    {
                        // Any text while the user-data element is open, whatever else is on the
                        // stack.
                        retVal = HandleNutzdaten(elementName, elementValue);
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Liest die Values der Start Elemente des TransferHeaders aus und
        /// ordnet sie dem entsprechend Feld in ElsterLib zu.
        /// </summary>
        /// <param name="elementName">Name des Elements.</param>
        /// <param name="elementValue">Wert des Elements.</param>
        /// <returns>Gibt true wenn das Element erfolgreich geparst wurde.</returns>
        private Boolean HandleTransferHeader(String elementName,
            String elementValue)
        {
            // True whenever an ElsterLib is set and the value is not empty, even if a Zusatz child
            // is not written below.
            Boolean retVal = false;

            if (_elster != null)
            {
                if (String.IsNullOrEmpty(elementValue) == false)
                {
                    // Peek(0) is the element that holds the text and Peek(1) is its parent. Text
                    // in a child of the TransferHeader's Einzel element is keyed Einzel.name, so
                    // it does not collide with a same-named direct child of the header.
                    if (_stack.Peek(1) == ElsterConstants.TH_EINZEL_NAME
                        && _stack.Peek(2) == ElsterConstants.TH_NAME)
                    {
                        // The reassigned name is the key used in the plain write at the end of
                        // this method.
                        elementName = ElsterConstants.TH_EINZEL_NAME + "."
                            + elementName;
                    }

                    if (_stack.Peek(1) == ElsterConstants.TH_DATEI_NAME
                        && _stack.Peek(2) == ElsterConstants.TH_NAME)
                    {
                        elementName = ElsterConstants.TH_DATEI_NAME + "."
                            + elementName;
                    }

                    // Rueckgabe and Stack sit two levels down, under the RC element, so the
                    // grandparent and great-grandparent are checked as well; only the direct
                    // parent becomes part of the key.
                    if (_stack.Peek(1) == ElsterConstants.TH_RUECKGABE_NAME
                        && _stack.Peek(2) == ElsterConstants.TH_RC_NAME
                        && _stack.Peek(3) == ElsterConstants.TH_NAME)
                    {
                        elementName = ElsterConstants.TH_RUECKGABE_NAME + "."
                            + elementName;
                    }

                    if (_stack.Peek(1) == ElsterConstants.TH_STACK_NAME
                        && _stack.Peek(2) == ElsterConstants.TH_RC_NAME
                        && _stack.Peek(3) == ElsterConstants.TH_NAME)
                    {
                        elementName = ElsterConstants.TH_STACK_NAME + "."
                            + elementName;
                    }

                    // Zusatz children can repeat, so they are written to indexed fields in this
                    // branch instead of the plain write in the else.
                    if (_stack.Peek(1) == ElsterConstants.TH_ZUSATZ_NAME
                        && _stack.Peek(2) == ElsterConstants.TH_NAME)
                    {
                        // The element that holds the text decides which of the two counters is
                        // used.
                        String str = _stack.Peek(0).ToString();
                        
                        elementName = ElsterConstants.TH_ZUSATZ_NAME + "."
                                + elementName;

                        // The Info and ElsterInfo counters are pre-incremented, so the first
                        // occurrence uses index 1. These transfer-header counters are reset only
                        // when Parse starts, and other Zusatz children are not written.
                        if (str == ElsterConstants.TH_ZUSATZ_INFO)
                        {
                            // For example, two Info entries are written to indexes 1 and 2 of the
                            // key Zusatz.Info.
                            _elster.TransferHeader.
                                    Felder[elementName,
                                    ++_zusatzInfoCountTH].Wert = elementValue;
                        }
                        else if (str == ElsterConstants.TH_ZUSATZ_INFO_ELSTER)
                        {
                            _elster.TransferHeader.
                                Felder[elementName,
                                    ++_zusatzElsterInfoCountTH].Wert = elementValue;
                        }
                    }
                    else
                    {
                        // All other text, prefixed or not, goes to a single field keyed by the
                        // name; a repeated element overwrites the earlier value.
                        _elster.TransferHeader
                            .Felder[elementName].Wert = elementValue;
                    }

                    retVal = true;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Liest die Values der Start Elemente des NutzdatenHeaders aus und
        /// ordnet sie dem entsprechend Feld in ElsterLib zu.
        /// </summary>
        /// <param name="elementName">Name des Elements.</param>
        /// <param name="elementValue">Wert des Elements.</param>
        /// <returns>Gibt true wenn das Element erfolgreich geparst wurde.</returns>
        private Boolean HandleNutzdatenHeader(String elementName,
            String elementValue)
        {
            Boolean retVal = false;

            if (_elster != null)
            {
                if (String.IsNullOrEmpty(elementValue) == false)
                {
                    // Unlike in the transfer header, Rueckgabe and Stack are recognised by their
                    // direct parent alone.
                    if (_stack.Peek(1) == ElsterConstants.NDH_RUECKGABE_NAME)
                    {
                        elementName = ElsterConstants.NDH_RUECKGABE_NAME + "."
                            + elementName;
                    }

                    if (_stack.Peek(1) == ElsterConstants.NDH_STACK_NAME)
                    {
                        elementName = ElsterConstants.NDH_STACK_NAME + "."
                            + elementName;
                    }

                    // Zusatz entries of the user-data header repeat per block. SetCount resets
                    // their counters at each new request block, so two Info entries in block 1 use
                    // indexes 1 and 2, and the first Info in block 2 uses index 1 again.
                    if (_stack.Peek(1) == ElsterConstants.NDH_ZUSATZ_NAME)
                    {
                        String str = _stack.Peek(0).ToString();

                        elementName = ElsterConstants.NDH_ZUSATZ_NAME + "."
                            + elementName;

                        // Pre-increment, so the count equals the index of the entry just written.
                        if (str == ElsterConstants.NDH_ZUSATZ_INFO)
                        {
                            _elster.Datenteil
                                .NutzdatenBloecke[ElsterConstants.ONE,
                                    _nutzdatenBloeckeCount]
                                .NutzdatenHeader
                                .Felder[elementName,
                                    ++_zusatzInfoCountNDH].Wert = elementValue;
                        }
                        else if (str == ElsterConstants.NDH_ZUSATZ_INFO_ELSTER)
                        {
                            _elster.Datenteil
                                .NutzdatenBloecke[ElsterConstants.ONE,
                                    _nutzdatenBloeckeCount]
                                .NutzdatenHeader
                                .Felder[elementName,
                                    ++_zusatzElsterInfoCountNDH].Wert = elementValue;
                        }
                    }
                    else
                    {
                        // The Hersteller prefix applies only when its parent is the header element
                        // itself.
                        if (_stack.Peek(1) == ElsterConstants.NDH_HERSTELLER_NAME
                            && _stack.Peek(2) == ElsterConstants.NDH_NAME)
                        {
                            elementName = ElsterConstants.NDH_HERSTELLER_NAME + "."
                                + elementName;
                        }

                        // Written to the header of the current request block, keyed by the
                        // possibly prefixed name, so a repeated element overwrites the earlier
                        // value.
                        _elster.Datenteil
                        .NutzdatenBloecke[ElsterConstants.ONE,
                            _nutzdatenBloeckeCount]
                            .NutzdatenHeader
                            .Felder[elementName].Wert = elementValue;
                    }

                    // True once a non-empty value has been handled, even if a Zusatz child matched
                    // neither counter.
                    retVal = true;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Liest die Werte der Start Elemente der Nutzdaten aus und ordnet sie
        /// dem entsprechend Feld in ElsterLib zu.
        /// </summary>
        /// <param name="elementName">Name des Elements.</param>
        /// <param name="elementValue">Wert des Elements.</param>
        /// <returns>Gibt true wenn das Element erfolgreich geparst wurde.</returns>
        private Boolean HandleNutzdaten(String elementName,
            String elementValue)
        {
            Boolean retVal = false;

            if (_elster != null)
            {
                if (String.IsNullOrEmpty(elementValue) == false)
                {
                    //Datenabholung.
                    if (_stack.Peek(1) == ElsterConstants.LST_NAME_ANFRAGE
                        && _stack.Peek(2) == ElsterConstants.LST_NAME_DATENABHOLUNG)
                    {
                        // Text of a direct child of Anfrage is stored under Anfrage.name at the
                        // index SetCount gave the element. For an Id element this is the field
                        // HandleAttribute filled at the start tag, so the text replaces the id
                        // attribute value copied into Wert there.
                        elementName = ElsterConstants.LST_NAME_ANFRAGE
                            + "." + elementName;

                        // Selected by the current request block and the current Anfrage id index.
                        _elster.Datenteil
                            .NutzdatenBloecke[ElsterConstants.ONE,
                                _nutzdatenBloeckeCount]
                            .Nutzdaten.Datenabholung
                            .Felder[elementName, _idAnfrageCount].Wert 
                            = elementValue;
                    }
                    //Protokoll.
                    else if (_stack.Peek(0) == ElsterConstants.LST_PROTOKOLL_ZEITSTEMPEL
                        && _stack.Peek(1) == ElsterConstants.PRC_NAME)
                    {
                        // Only the timestamp text directly under the protocol element is stored.
                        // Its index is whatever _idAnfrageCount holds at that point, which is 0
                        // when no Id element has been counted in the current block.
                        _elster.Datenteil
                            .NutzdatenBloecke[ElsterConstants.ONE,
                                _nutzdatenBloeckeCount]
                            .Nutzdaten.Protokoll
                            .Felder[elementName, _idAnfrageCount].Wert = elementValue;
                    }

                    // Other user-data text is not written but is still reported as true.
                    retVal = true;
                }
            }

            return retVal;
        }
        #endregion HandleStartElement

        #region Remove
        /// <summary>
        /// Entfernt einen Teilstring einer Eigenschaft.
        /// </summary>
        /// <param name="value">Wert aus dem der Teilstring entfernt werden
        /// soll.</param>
        /// <param name="subString">Zu entfernender Teilstring.</param>
        private void RemoveSubString(ref String value, String subString)
        {
            String strRetVal = String.Empty;

            // The substring is used as a regular-expression pattern, so characters such as a dot
            // or parentheses act as regex syntax rather than literal text.
            Regex regex = new Regex(subString);
            // Removes all non-overlapping matches in one pass.
            strRetVal = regex.Replace(value, "");

            // The value changes only when no match remains in the result. Removing "ab" from
            // "aabb" leaves "ab", which still matches, so the value stays "aabb". When the value
            // contains no match at all, the result equals the value.
            if (regex.Match(strRetVal).Success == false)
            {
                value = strRetVal;
            }
        }
        #endregion Remove

        #region Properties
        /// <summary>
        /// Liefert die von Parse gefüllte ElsterLib. Nicht verwendete Felder
        /// sind uneingeschränkt verwendbar (anhängen etc.).
        /// </summary>
        public ElsterLib Elster
        {
            get
            {
                // Returns the instance assigned through the setter, now holding the values Parse
                // wrote into it.
                return _elster;
            }
            set
            {
                // Must be set before Parse. Every handler checks it and writes nothing while it is
                // null, so Parse then only walks the XML.
                _elster = value;
            }
        }

        /// <summary>
        /// Liefert das Steueramt.
        /// </summary>
        public String TaxType
        {
            get
            {
                // Holds whatever was last assigned; Parse neither reads nor changes it.
                return _taxType;
            }
            set
            {
                _taxType = value;
            }
        }

        /// <summary>
        /// Liefert die Steuernummer.
        /// </summary>
        public String TaxNumber
        {
            get
            {
                // Holds whatever was last assigned; Parse neither reads nor changes it.
                return _taxNumber;
            }
            set
            {
                _taxNumber = value;
            }
        }
        #endregion Properties
    }
}
