/*
 * Works out the tax year of an ElsterLib data set and hands that data set to the LStB_ class for
 * that year, which builds the XML. The Elster property has to be set before CreateXML is called.
 * CreateXML gets the year from GetTaxYear and picks a class by exact string match from "2012" to
 * "2026". It passes the same ElsterLib instance to that class and copies its XMLString only when
 * its CreateXML succeeds. GetTaxYear reads the first wage tax entry of the first data block and
 * falls back to the transfer header's year.
 */
using System;
using System.Linq;

namespace Renlarex.Shared.Elster
{
    class Lohnsteuerbescheinigung
    {
        CommonMethods _commonMethods;
        /// <summary>
        /// Shared by GetTaxYear and the year class that is picked; it stays null until the Elster
        /// property is assigned.
        /// </summary>
        ElsterLib _elster;
        /// <summary>
        /// Written only after a successful build, so a failed or unmatched call leaves the previous
        /// value in place.
        /// </summary>
        string _xmlString;

        /// <summary>
        /// Holds the year found by the latest CreateXML call and stays empty before the first call.
        /// </summary>
        string _taxYear = String.Empty;

        public Lohnsteuerbescheinigung()
        {
            _commonMethods = new CommonMethods();
        }

        /// <summary>
        /// Returns true only when a case matches and that year class's own CreateXML reports
        /// success.
        /// </summary>
        public bool CreateXML()
        {
            bool success = false;

            _taxYear = GetTaxYear();

            // For example, "2025" selects LStB_2025. An empty year (as with a null _elster), a
            // year outside 2012–2026 or any other spelling such as "25" matches no case, so the
            // method returns false.
            switch (_taxYear)
            {
                case "2026":
                    LStB_2026 lstb2026 = new LStB_2026();
                    // The year class reads its input from this shared instance, so it must be
                    // assigned before that class's CreateXML runs.
                    lstb2026.Elster = _elster;
                    if (lstb2026.CreateXML())
                    {
                        _xmlString = lstb2026.XMLString;
                        success = true;
                    }
                    break;
                case "2025":
                    LStB_2025 lstb2025 = new LStB_2025();
                    lstb2025.Elster = _elster;
                    if (lstb2025.CreateXML())
                    {
                        _xmlString = lstb2025.XMLString;
                        success = true;
                    }
                    break;
                case "2024":
                    LStB_2024 lstb2024 = new LStB_2024();
                    lstb2024.Elster = _elster;
                    if (lstb2024.CreateXML())
                    {
                        _xmlString = lstb2024.XMLString;
                        success = true;
                    }
                    break;
                case "2023":
                    LStB_2023 lstb2023 = new LStB_2023();
                    lstb2023.Elster = _elster;
                    if (lstb2023.CreateXML())
                    {
                        _xmlString = lstb2023.XMLString;
                        success = true;
                    }
                    break;
                case "2022":
                    LStB_2022 lstb2022 = new LStB_2022();
                    lstb2022.Elster = _elster;
                    if (lstb2022.CreateXML())
                    {
                        _xmlString = lstb2022.XMLString;
                        success = true;
                    }
                    break;
                case "2021":
                    LStB_2021 lstb2021 = new LStB_2021();
                    lstb2021.Elster = _elster;
                    if (lstb2021.CreateXML())
                    {
                        _xmlString = lstb2021.XMLString;
                        success = true;
                    }
                    break;
                case "2020":
                    LStB_2020 lstb2020 = new LStB_2020();
                    lstb2020.Elster = _elster;
                    if (lstb2020.CreateXML())
                    {
                        _xmlString = lstb2020.XMLString;
                        success = true;
                    }
                    break;
                case "2019":
                    LStB_2019 lstb2019 = new LStB_2019();
                    lstb2019.Elster = _elster;
                    if (lstb2019.CreateXML())
                    {
                        _xmlString = lstb2019.XMLString;
                        success = true;
                    }
                    break;
                case "2018":
                    LStB_2018 lstb2018 = new LStB_2018();
                    lstb2018.Elster = _elster;
                    if (lstb2018.CreateXML())
                    {
                        _xmlString = lstb2018.XMLString;
                        success = true;
                    }
                    break;
                case "2017":
                    LStB_2017 lstb2017 = new LStB_2017();
                    lstb2017.Elster = _elster;
                    if (lstb2017.CreateXML())
                    {
                        _xmlString = lstb2017.XMLString;
                        success = true;
                    }
                    break;
                case "2016":
                    LStB_2016 lstb2016 = new LStB_2016();
                    lstb2016.Elster = _elster;
                    if (lstb2016.CreateXML())
                    {
                        _xmlString = lstb2016.XMLString;
                        success = true;
                    }
                    break;

                case "2015":
                    LStB_2015 lstb2015 = new LStB_2015();
                    lstb2015.Elster = _elster;
                    if (lstb2015.CreateXML())
                    {
                        _xmlString = lstb2015.XMLString;
                        success = true;
                    }
                    break;

                case "2014":
                    LStB_2014 lstb2014 = new LStB_2014();
                    lstb2014.Elster = _elster;
                    if (lstb2014.CreateXML())
                    {
                        _xmlString = lstb2014.XMLString;
                        success = true;
                    }
                    break;

                case "2013":
                    LStB_2013 lstb2013 = new LStB_2013();
                    lstb2013.Elster = _elster;
                    if (lstb2013.CreateXML())
                    {
                        _xmlString = lstb2013.XMLString;
                        success = true;
                    }
                    break;

                case "2012":
                    LStB_2012 lstb2012 = new LStB_2012();
                    lstb2012.Elster = _elster;
                    if (lstb2012.CreateXML())
                    {
                        _xmlString = lstb2012.XMLString;
                        success = true;
                    }
                    break;

            }

            return success;
        }

        /// <summary>
        /// Tries three fields of one wage tax entry in a fixed order and keeps the first non-empty
        /// value.
        /// </summary>
        internal string GetTaxYear()
        {
            string retVal = string.Empty;
            if (_elster != null)
            {
                // Only the first block counts, because the outer loop always breaks after its
                // first pass.
                foreach (var nzDaten in _elster.Datenteil.NutzdatenBloecke)
                {
                    foreach (var LStB in nzDaten.Value.Nutzdaten.LStBen)
                    {
                        // First choice is the "jahr" property of the Dauer field.
                        retVal = LStB.Value.Felder["Dauer"].Eigenschaften["jahr"].Wert;
                        if(!String.IsNullOrEmpty(retVal))
                            break;

                        // Second choice is the reporting year of the affected case.
                        retVal = LStB.Value.Felder["BetroffenerFall.Meldejahr"].Wert;
                        if (!String.IsNullOrEmpty(retVal))
                            break;

                        // Third choice is the start of the affected period, cut to its first four
                        // characters, so "2023-01-01" gives "2023".
                        retVal = LStB.Value.Felder["BetroffenerFall.Zeitraum"].Eigenschaften["von"].Wert;
                        if (!String.IsNullOrEmpty(retVal))
                        {
                            // A non-empty start value shorter than four characters is kept
                            // unchanged, and the break below returns it. Because it is not empty,
                            // the header fallback is skipped.
                            if (retVal.Length >= 4)
                            {
                                retVal = retVal.Substring(0, 4);
                                break;
                            }
                        }
                        // The inner loop also ends after the first entry, whatever that entry
                        // yielded.
                        break;
                    }
                    break;
                }
                
                // Also reached when there are no blocks or entries, because retVal is still empty
                // then.
                if (String.IsNullOrEmpty(retVal)) //Taxyear is from call parameter
                    retVal = _elster.TransferHeader.Felder["Jahr"].Wert;
            }
            // Empty only when _elster is null or the header year is empty as well.
            return retVal;
        }

        public ElsterLib Elster { get => _elster; set => _elster = value; }
        /// <summary>
        /// Has a public setter, so callers can replace the result without running CreateXML.
        /// </summary>
        public string XMLString { get => _xmlString; set => _xmlString = value; }
    }
}
