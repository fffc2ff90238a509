/*
 * Keeps input files keyed by path and loads them into the ElsterLib model set in Elster.
 * Hinzufuegen registers one file and parses it alone as the master file. Zusammenfuehren clears
 * the model and merges every file of Elster.Dateien with one parser, treating Hauptdatei as the
 * master. All files must agree on tax type, year and period, and for LStA on tax number and
 * licence count. Problems go to Elster.Errors. Elster must be set before any call, since
 * ClearCollections uses it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Renlarex.Shared.Elster
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(IDateien))]
    [Guid("DAD480E7-530D-4531-A927-7F2BF6245121")]
    public class Dateien : ListDateien<string, Datei>, IDateien
    {
        private CommonMethods _commonMethods;

        public Dateien()
        {
            _commonMethods = new CommonMethods();
        }

        public bool Hinzufuegen(string datei)
        {
            bool lReturn = false;
            
            // A missing file adds an error message and returns false.
            if (_commonMethods.FileExists(datei))
            {
                AnmeldungssteuernParser parser = new AnmeldungssteuernParser();
                // Stores the path under its lower-cased key plus "_1", converted to a Datei by the
                // implicit operator.
                base[datei] = datei;
                // The model is emptied first, so after this call it holds only this file's
                // content.
                this.ClearCollections();
                string xmlString = _commonMethods.ReadUtf8File(datei);
                if (!string.IsNullOrEmpty(xmlString))
                {
                    // Content that is not XML is taken as encrypted and decrypted before parsing.
                    if (!_commonMethods.IsXml(ref xmlString))
                    {
                        xmlString = _commonMethods.DecryptString(xmlString);
                    }
                    TraceLog.Debug(string.Format("Hinzufuegen() datei: {0}, xml: {1}", datei, xmlString));
                    if (this.Elster != null)
                    {
                        parser.Elster = this.Elster;
                        parser.MasterFile = true;
                        // The result is true only if parsing ran and its last handler call
                        // succeeded; without Elster it stays false.
                        lReturn = parser.Parse(xmlString);
                    }
                }
            }
            else
            {
                string _error = string.Format(Properties.Resources.ErrorFileNotExists, datei);
                this.Elster.Errors.Add(-1, _error, null);
            }

            return lReturn;
        }

        /// <summary>
        /// Returns the result for the last file parsed. The first failing check stops the loop with
        /// false. A missing master path or file returns false with an error.
        /// </summary>
        public bool Zusammenfuehren()
        {
            bool lReturn = false;
            string _taxPeriod = string.Empty;
            string _taxType = string.Empty;
            string _taxYear = string.Empty;
            string _taxNumber = string.Empty;

            // Clearing before the loop matters: merging adds onto stored Kz values, so leftovers
            // from an earlier load would be counted again.
            this.ClearCollections();

            // One parser serves all files, so its TaxType and Kz86 carry over from one file to the
            // next, and Kz86 is the running total.
            AnmeldungssteuernParser parser = new AnmeldungssteuernParser();

            if (!string.IsNullOrEmpty(Hauptdatei))
            {
                if (_commonMethods.FileExists(Hauptdatei))
                {
                    foreach (KeyValuePair<string, Datei> dateienKeyValue in this.Elster.Dateien)
                    {
                        // The Datei entry converts to its path through the implicit string
                        // operator.
                        string filepath = dateienKeyValue.Value;
                        if (!string.IsNullOrEmpty(filepath))
                        {
                            if (_commonMethods.FileExists(filepath))
                            {
                                string xmlString = _commonMethods.ReadUtf8File(filepath);
                                TraceLog.Debug(string.Format("Dateien.cs -> Zusammenfuehren(); xmlString: {0}", xmlString));
                                if (!string.IsNullOrEmpty(xmlString)
                                    && !_commonMethods.IsXml(ref xmlString))
                                {
                                    TraceLog.Debug("Dateien.cs -> Zusammenfuehren();(xmlString.Contains(\"<Elster\") == false");
                                    xmlString = _commonMethods.DecryptString(xmlString);
                                }
                                if (!string.IsNullOrEmpty(xmlString))
                                {
                                    parser.Merge = true;
                                    parser.Elster = this.Elster;
                                    // Exact string comparison: the master is recognised only when
                                    // its path is written the same way as in the list.
                                    if (Hauptdatei == filepath)
                                    {
                                        parser.MasterFile = true;
                                    }
                                    else
                                    {
                                        parser.MasterFile = false;
                                    }
                                    lReturn = parser.Parse(xmlString);
                                    if (lReturn)
                                    {
                                        // The first file's value becomes the reference, and every
                                        // later file must match it. Example: if the first file
                                        // reports period P1 and the second P2, ErrorTaxPeriod is
                                        // added and the loop stops.
                                        if (string.IsNullOrEmpty(_taxType))
                                        {
                                            _taxType = parser.TaxType;
                                        }
                                        if (_taxType != parser.TaxType)
                                        {
                                            this.Elster.Errors.Add(-1, null, "ErrorTaxType");
                                            lReturn = false;
                                        }
                                        else
                                            {
                                            if (string.IsNullOrEmpty(_taxYear))
                                            {
                                                _taxYear = parser.TaxYear;
                                            }
                                            if (_taxYear != parser.TaxYear)
                                            {
                                                this.Elster.Errors.Add(-1, null, "ErrorTaxYear");
                                                lReturn = false;
                                            }
                                            if (string.IsNullOrEmpty(_taxPeriod))
                                            {
                                                _taxPeriod = parser.TaxPeriod;
                                            }
                                            if (_taxPeriod != parser.TaxPeriod)
                                            {
                                                this.Elster.Errors.Add(-1, null, "ErrorTaxPeriod");
                                                lReturn = false;
                                            }
                                            if (_taxType == "LStA")
                                            {
                                                if (string.IsNullOrEmpty(_taxNumber))
                                                {
                                                    _taxNumber = parser.TaxNumber;
                                                }
                                                if (_taxNumber != parser.TaxNumber)
                                                {
                                                    this.Elster.Errors.Add(-1, null, "ErrorTaxNumber");
                                                    lReturn = false;
                                                }
                                                // A missing licence count adds an error but does not
                                                // end the loop by itself. Convert.ToInt32 of a null
                                                // count yields 0, so any positive Kz86 then fails
                                                // the check below.
                                                if (string.IsNullOrEmpty(this.AnzahlLizenzen))
                                                {
                                                    this.Elster.Errors.Add(-1, null, "ErrorNumberLicense");
                                                }
                                                // Example: Kz86 totals 5 after this file and the
                                                // licence count is "4", so ErrorLicense is added and
                                                // merging stops.
                                                if (Convert.ToInt32(parser.Kz86) > Convert.ToInt32(this.AnzahlLizenzen))
                                                {
                                                    this.Elster.Errors.Add(-1, null, "ErrorLicense");
                                                    lReturn = false;
                                                }
                                            }
                                        }
                                    }
                                    if (!lReturn)
                                    {
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                // A missing non-master file is reported, but the loop goes on with
                                // the next one.
                                string _error = string.Format(Properties.Resources.ErrorFileNotExists, filepath);
                                this.Elster.Errors.Add(-1, _error, null);
                            }
                        }
                    }
                }
                else
                {
                    this.Elster.Errors.Add(-1, null, "ErrorMasterFileNotExist");
                }
            }
            else
            {
                this.Elster.Errors.Add(-1, null, "ErrorMasterFileNotSet");
            }
            return lReturn;
        }

        /// <summary>
        /// Empties the header fields, the data-part fields and all data blocks; Elster must be set.
        /// </summary>
        public void ClearCollections()
        {
            this.Elster.TransferHeader.Felder.Clear();
            this.Elster.Datenteil.Felder.Clear();
            this.Elster.Datenteil.NutzdatenBloecke.Clear();
        }

        /// <summary>
        /// Path of the master file, compared with each listed path in Zusammenfuehren.
        /// </summary>
        public string Hauptdatei  { get; set; }

        public ElsterLib Elster { get; set; }

        /// <summary>
        /// Maximum allowed Kz86 total for LStA merges, parsed as an integer.
        /// </summary>
        public string AnzahlLizenzen { get; set; }
    }
}
