/*
 * Holds the fixed element, attribute and field names that the ELSTER XML is compared against,
 * grouped by the document part they belong to. Several texts repeat across groups: Empfaenger,
 * Rueckgabe, Stack, Zusatz, Info and ElsterInfo appear in both headers, and DatenTeil has three
 * names. The constant's group, not its value, tells which context a lookup is meant for. The class
 * is internal and hidden from COM.
 */
using System.Runtime.InteropServices;

namespace Renlarex.Shared.Elster
{
    /// <summary>
    /// Element-, Attribut- und Feldnamen der ELSTER-XML, die der Lohn2_Parser verwendet.
    /// </summary>
    [ComVisible(false)]
    internal static class ElsterConstants
    {
        // Index/Schlüssel für den ersten Eintrag einer Liste (NutzdatenBloecke["1", n], LStKen["1", n]).
        public const string ONE = "1";

        // Elemente des TransferHeaders.
        public const string TH_NAME = "TransferHeader";
        /// <summary>
        /// Same text as NDH_EINZEL_NAME; only the enclosing header tells the two apart.
        /// </summary>
        public const string TH_EINZEL_NAME = "Empfaenger";
        public const string TH_DATEI_NAME = "Datei";
        public const string TH_RC_NAME = "RC";
        public const string TH_RUECKGABE_NAME = "Rueckgabe";
        /// <summary>
        /// Stack, Zusatz and Info equal their NDH counterparts as well.
        /// </summary>
        public const string TH_STACK_NAME = "Stack";
        public const string TH_ZUSATZ_NAME = "Zusatz";
        public const string TH_ZUSATZ_INFO = "Info";
        public const string TH_ZUSATZ_INFO_ELSTER = "ElsterInfo";

        // Elemente des NutzdatenHeaders.
        public const string NDH_NAME = "NutzdatenHeader";
        public const string NDH_EINZEL_NAME = "Empfaenger";
        public const string NDH_HERSTELLER_NAME = "Hersteller";
        public const string NDH_RUECKGABE_NAME = "Rueckgabe";
        public const string NDH_STACK_NAME = "Stack";
        public const string NDH_ZUSATZ_NAME = "Zusatz";
        public const string NDH_ZUSATZ_INFO = "Info";
        public const string NDH_ZUSATZ_INFO_ELSTER = "ElsterInfo";

        // Datenteil, Nutzdatenblock und Protokoll.
        public const string DATENSATZ_DATENTEIL = "DatenTeil";
        public const string NAME_NUTZDATENBLOCK = "Nutzdatenblock";
        public const string PRC_NAME = "Protokoll";
        /// <summary>
        /// DATENSATZ_DATENTEIL, PRC_DATENTEIL and PRC_DATENTEIL_NAME all hold the same text.
        /// </summary>
        public const string PRC_DATENTEIL = "DatenTeil";
        public const string PRC_DATENTEIL_NAME = "DatenTeil";
        public const string PRC_DATENPAKET_NAME = "Datenpaket";
        public const string LST_PROTOKOLL_ZEITSTEMPEL = "ZeitStempel";
        public const string LST_NAME_NDSFEHLER = "NdSFehler";

        // Nutzdaten der ELStAM-Anfragen (An-, Ab- und Ummeldung), wie Lohn2.cs sie schreibt.
        public const string LST_NUTZDATEN_NAME = "Nutzdaten";
        /// <summary>
        /// The three request names start with ArbeitnehmerAnmelden, ArbeitnehmerAbmelden and
        /// Datenuebermittler, so they contain the shorter ArbeitnehmerAn and ArbeitnehmerAb names
        /// below as substrings.
        /// </summary>
        public const string LST_NAME_ARBEITNEHMERANMELDEN_REQUEST = "ArbeitnehmerAnmeldenRequest";
        public const string LST_NAME_ARBEITNEHMERABMELDEN_REQUEST = "ArbeitnehmerAbmeldenRequest";
        public const string LST_NAME_DATENUEBERMITTLERWECHSEL_REQUEST = "DatenuebermittlerWechselRequest";
        public const string LST_NAME_AEM_ARBEITNEHMERAN = "ArbeitnehmerAn";
        public const string LST_NAME_AEM_ARBEITNEHMERAB = "ArbeitnehmerAb";
        public const string LST_NAME_AEM_ARBEITNEHMERUM = "ArbeitnehmerUm";
        /// <summary>
        /// Lower-case, unlike the other names. XML names are case-sensitive, so this spelling must
        /// match the document exactly.
        /// </summary>
        public const string LST_NAME_IDNR = "idnr";

        // Datenabholung (Anfrage, Abholung, Empfangsbestätigung).
        public const string LST_NAME_DATENABHOLUNG = "Datenabholung";
        public const string LST_NAME_ANFRAGE = "Anfrage";
        public const string LST_NAME_ID = "ID";
        public const string LST_NAME_ABHOLUNG = "Abholung";
        public const string LST_NAME_EMPFANGSBESTAETIGUNG = "Empfangsbestaetigung";

        // Änderungsliste: Arbeitgeber, Arbeitnehmer und Hinweise (Vergleich per IndexOf, Präfix wie "ael:" erlaubt).
        public const string LST_NAME_AENDERUNGSLISTE = "Aenderungsliste";
        public const string LST_NAME_ARBEITGEBER = "Arbeitgeber";
        /// <summary>
        /// Under a substring comparison this name also matches ArbeitnehmerAn, ArbeitnehmerAb,
        /// ArbeitnehmerUm and the request names.
        /// </summary>
        public const string LST_NAME_ARBEITNEHMER = "Arbeitnehmer";
        /// <summary>
        /// Contained in both AG-Verfahrenshinweis and AN-Verfahrenshinweis, so a substring test for
        /// it matches those elements as well.
        /// </summary>
        public const string LST_NAME_VERFAHRENSHINWEIS = "Verfahrenshinweis";
        public const string NDE_NAME_VERFAHRENSHINWEIS = "AG-Verfahrenshinweis";
        public const string NDE_NAME_AN_VERFAHRENSHINWEIS = "AN-Verfahrenshinweis";
        public const string NDE_NAME_STEUERNUMMERNHINWEIS = "Steuernummernhinweis";

        // ELStAM und ihre Merkmale.
        public const string LST_NAME_ELSTAM = "ELStAM";
        public const string LST_NAME_STEUERKLASSE = "Steuerklasse";
        public const string LST_NAME_FAKTOR = "Faktor";
        public const string LST_NAME_KINDERFREIBETRAG = "Kinderfreibetrag";
        /// <summary>
        /// A case-sensitive search does not find this inside Kinderfreibetrag, where the same word
        /// starts lower-case.
        /// </summary>
        public const string LST_NAME_FREIBETRAG = "Freibetrag";
        /// <summary>
        /// Contained in KirchensteuerEhegatte and KirchensteuerPartner, so a substring test for it
        /// matches those too.
        /// </summary>
        public const string LST_NAME_KIRCHENSTEUER = "Kirchensteuer";
        public const string LST_NAME_KIRCHENSTEUER_EHEGATTE = "KirchensteuerEhegatte";
        public const string LST_NAME_KIRCHENSTEUER_PARTNER = "KirchensteuerPartner";
        public const string AEM_HINZUR = "Hinzurechnung";
    }
}
