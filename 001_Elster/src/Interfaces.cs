/*
 * Declares the COM-visible contract of the Elster library: a delegate for network status events,
 * the main IElsterLib interface, and a family of small interfaces for records and their
 * collections. Each interface carries a fixed Guid, so COM clients keep finding it after a
 * rebuild. Almost every record interface exposes its data only through a Felder collection. Each
 * collection interface repeats one shape: Clear, Count, an indexer taking a string key and an
 * optional index, and an enumerator marked with DispId(-4). Interfaces without an InterfaceType
 * attribute default to dual, so for early-bound clients the order of members also defines their
 * slots.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace Renlarex.Shared.Elster
{
    // ------------------------------------------------------
    // Delegaten
    // ------------------------------------------------------
    public delegate void NetworkStatusChangedHandler(object sender, NetworkStatusChangedArgs e);

    // ------------------------------------------------------
    // Hauptschnittstelle der ElsterLib
    // ------------------------------------------------------
    [ComVisible(true)]
    [Guid("30B77D86-B59B-4A6A-90E5-B172C8B33294")]
    public interface IElsterLib
    {
        /// <summary>
        /// Early-bound clients bind to the members below by their slot order, so adding members at
        /// the end keeps those clients working, while inserting, removing or reordering members
        /// breaks them. Changing the Guid breaks every registered client.
        /// </summary>
        Bundeslaender Bundeslaender { get; set; }
        Dateien Dateien { get; set; }
        Datenteil Datenteil { get; set; }
        ElsterLib.Steuerarten Steuerart { get; set; }
        ElsterLib.Zertifikatsartensarten Zertifikatsart { get; set; }
        /// <summary>
        /// Errors has only a getter, so clients can read and clear the collection but cannot
        /// replace it.
        /// </summary>
        Errors Errors { get; }
        int PasswortDialog { get; set; }
        Signatur Signatur { get; set; }
        /// <summary>
        /// AssemplyPath and the later AssemblyPath are separate members, each with its own slot,
        /// and an implementation must supply both.
        /// </summary>
        string AssemplyPath { get; }
        string DatenXML { get; set; }
        string ETIN { get; set; }
        string Fingerabdruck { get; set; }
        string FingerabtruckSignatur { get; set; }
        string OeffentlicherSchlussel { get; set; }
        string PrivaterSchluessel { get; set; }
        string ProtokollDateiName { get; set; }
        string ProtokollPfad { get; set; }
        string ProxyAnwender { get; set; }
        string ProxyAnwenderKennwort { get; set; }
        string ProxyServer { get; set; }
        string ServerXML { get; set; }
        string TransportSchluessel { get; set; }
        string TransportSchluesselAbteilung { get; set; }
        string TransportSchluesselAdresse { get; set; }
        string TransportSchluesselBeschreibung { get; set; }
        string TransportSchluesselEMail { get; set; }
        string TransportSchluesselLand { get; set; }
        string TransportSchluesselName { get; set; }
        string TransportSchluesselOrganisation { get; set; }
        string TransportSchluesselOrt { get; set; }
        string TransportSchluesselPfad { get; set; }
        string TransportSchluesselPin { get; set; }
        string ZertifikatsPasswort { get; set; }
        string ZertifikatsPfad { get; set; }
        TransferHeader TransferHeader { get; set; }

        bool Dateiaktualisierung();
        /// <summary>
        /// This property sits among the methods, but its getter and setter still take slots in
        /// declaration order like any other member, so moving it also shifts every later slot.
        /// </summary>
        bool DatenVerschluesseln { get; set; }
        bool Druckvorschau();
        /// <summary>
        /// The ref parameter lets the implementation write a value back into the caller's string
        /// alongside the bool return. This works for COM callers that pass a variable.
        /// </summary>
        bool ErmittleAGS(string plz, string stadt, ref string ags);
        bool ErmittleProxyPort(string portName, ref string portNummer);
        bool ErmittleSignurkarten();
        bool ErmittleSignursticks();
        bool ErmittleZertifikatFingerabdruck();
        bool ErzeugeDatenXML();
        /// <summary>
        /// The finance office number and the tax number go in as separate strings, and the combined
        /// number comes back through the ref parameter.
        /// </summary>
        bool ErzeugeElsterSteuernummer(string finanzamtsNr, string steuerNr, ref string elsterSteuerNr);
        bool ErzeugeETIN(string nachname, string vorname, string geburtstag);
        bool ErzeugeNutzdatenTicket(ref string nuzdatenTicket);
        bool ErzeugeProtokoll { get; set; }
        bool ErzeugeTransportSchluessel();
        bool KonvertiereTransportSchluessel();
        bool ProtokollAnzeigen { get; set; }
        bool ProxyAuthentifizierungVerwenden { get; set; }
        bool ProxyVerwenden { get; set; }
        bool Pruefen();
        bool Senden();
        bool SetzeProxyPort(string portName, string portNummer);
        /// <summary>
        /// These two methods and the near-identical pair further down are separate interface
        /// members, so removing either one changes the slots of all later members.
        /// </summary>
        bool VerbindungZumZerifikatHerstellen();
        bool VerbindungZumZerifikatTrennen();
        bool Zusammenfuehren();
        /// <summary>
        /// These signature lookups coexist with the earlier ErmittleSignurkarten and
        /// ErmittleSignursticks, and each needs its own implementation.
        /// </summary>
        bool ErmittleSignaturkarten();
        bool ErmittleSignatursticks();
        bool VerbindungZumZertifikatHerstellen();
        bool VerbindungZumZertifikatTrennen();
        string AssemblyPath { get; }
        bool ErmittleTransportschluessel();
        string ZMDateiPfad { get; set; }
        string ZMDateiName { get; set; }
        /// <summary>
        /// ZMDateityp has only a getter, unlike ZMDateiPfad and ZMDateiName, so clients cannot
        /// choose the file type through this interface.
        /// </summary>
        ElsterLib.ZMDateitypen ZMDateityp { get; }
        bool ErzeugeZMDatei();
        bool InternetVerbindungEingerichtet();
        bool Zeitueberschreitung(int zeitdifferenz);
        bool ElsterBibliothekenFreigeben();
        bool ErmittleZertifikatAblaufdatum();
        string ZertifikatAblaufdatum { get; }
        bool FortschrittsDialogAnzeigen { get; set; }
        /// <summary>
        /// Settings are passed as name and value strings, and EricEinstellungErmitteln returns the
        /// value through its ref parameter.
        /// </summary>
        bool EricEinstellungSetzen(string name, string wert);
        bool EricEinstellungErmitteln(string name, ref string wert);
        bool EricEinstellungZuruecksetzen(string name);
        bool EricEinstellungAlleZuruecksetzen();
        string Vertragsversion { get; set; }
        bool DruckvorschauAnzeigen { get; set; }
        EricLogs EricLogs { get; }
        ElsterLib.EricLogLevels EricLogLevel { get; set; }
        bool Logging { get; set; }
        bool ErmittleBundeslandskuerzel(string plz, string ort, ref string bundeslandskuerzel);
        bool PruefeElsterSteuernummer(string elsterSteuerNr);
    }

    /// <summary>
    /// Error and the other single-record interfaces expose nothing but a Felder collection, so all
    /// of their data is read and written as named fields.
    /// </summary>
    [ComVisible(true)]
    [Guid("31E66044-ADFE-4DFB-B80A-1D7FB4F14198")]
    public interface IError
    {
        Felder Felder { get; set; }
    }

    [ComVisible(true)]
    [Guid("0A47D91D-7BB4-429F-AC0E-5159C0172E38")]
    public interface IErrors
    {
        void Clear();
        int Count { get; }
        /// <summary>
        /// The index defaults to 0, so COM callers may pass just the key. A key together with an
        /// index addresses one entry.
        /// </summary>
        Error this[string key, int index = 0] { get; set; }
        /// <summary>
        /// DispId(-4) is the standard COM dispatch id for a new enumerator, which lets For Each
        /// loops in scripting and VB clients walk the collection. COM ignores the method's own name
        /// for this purpose.
        /// </summary>
        [DispId(-4)]
        IEnumerator GetValuesEnumerator();
    }

    [ComVisible(true)]
    [Guid("2F5E852E-6A6B-4AD7-9AF6-07573DB1E534")]
    public interface IFeld
    {
        Eigenschaften Eigenschaften { get; set; }
        string Wert { get; set; }
    }

    [ComVisible(true)]
    [Guid("DE791847-84E5-4138-9AAE-F74392111387")]
    public interface IFelder
    {
        void Clear();
        int Count { get; }
        Feld this[string key, int index = 0] { get; set; }
        [DispId(-4)]
        IEnumerator GetValuesEnumerator();
        /// <summary>
        /// Unlike the indexer, ExistItem has no default for index, so callers must always pass both
        /// key and index.
        /// </summary>
        bool ExistItem(string key, int index);
    }

    [ComVisible(true)]
    [Guid("8AF5B2D3-4228-438C-8C6F-30651076C366")]
    public interface IKarte
    {
        Felder Felder { get; set; }
    }

    [ComVisible(true)]
    [Guid("3DE35AB9-0F35-49F2-B8D6-59D75042A53B")]
    public interface IKarten
    {
        void Clear();
        int Count { get; }
        /// <summary>
        /// Besides the usual collection members, this collection declares an operation of its own
        /// that returns success as a bool.
        /// </summary>
        bool GetSignatureCards();
        Karte this[string key, int index = 0] { get; set; }
        [DispId(-4)]
        IEnumerator GetValuesEnumerator();
    }

    [ComVisible(true)]
    [Guid("D041DAAE-6BA1-4273-8F87-84A3DE17DFD3")]
    public interface ILStA
    {
        /// <summary>
        /// Felder is read-only here, while Error, Feld and some other records also allow the
        /// collection itself to be replaced.
        /// </summary>
        Felder Felder { get; }
    }

    [ComVisible(true)]
    [Guid("CFE0B69C-B98C-4C8B-B68A-A583932D5B34")]
    public interface ILStAen
    {
        void Clear();
        int Count { get; }
        LStA this[string key, int index = 0] { get; set; }
        [DispId(-4)]
        IEnumerator GetValuesEnumerator();
    }

    [ComVisible(true)]
    [Guid("F8CD8DF5-3BE0-45F5-BE54-C1A2E8625340")]
    public interface ILStB
    {
        Felder Felder { get; }
    }

    [ComVisible(true)]
    [Guid("2FF9171F-1EAF-4D8B-BF0B-2D8300B0396E")]
    public interface ILStBStorni
    {
        void Clear();
        int Count { get; }
        LStBStorno this[string key, int index = 0] { get; set; }
        [DispId(-4)]
        IEnumerator GetValuesEnumerator();
    }

    [ComVisible(true)]
    [Guid("7D0068D7-BFFA-478B-9A11-82AE8B6CC70F")]
    public interface ILStBStorno
    {
        Felder Felder { get; }
    }

    [ComVisible(true)]
    [Guid("7DCEE2AE-287B-4F4E-912E-1F8A4A654032")]
    public interface ILStBen
    {
        void Clear();
        int Count { get; }
        LStB this[string key, int index = 0] { get; set; }
        [DispId(-4)]
        IEnumerator GetValuesEnumerator();
    }

    [ComVisible(true)]
    [Guid("2E9CBFC9-C579-4406-960F-444574904AA6")]
    public interface ILStK
    {
        Felder Felder { get; }
    }

    [ComVisible(true)]
    [Guid("6AAAE98F-C9B6-4E11-880A-93154416A022")]
    public interface ILStKen
    {
        void Clear();
        int Count { get; }
        LStK this[string key, int index = 0] { get; set; }
        [DispId(-4)]
        IEnumerator GetValuesEnumerator();
    }

    [ComVisible(true)]
    [Guid("D49A52CC-17A1-4375-BDBB-87E1DA645FFE")]
    public interface INutzdaten
    {
        /// <summary>
        /// Datenabholung is the only settable member of Nutzdaten; all the collections below can
        /// only be read, though their contents can still be changed.
        /// </summary>
        Datenabholung Datenabholung { get; set; }
        EUERen EUERen { get; }
        LStAen LStAen { get; }
        LStBen LStBen { get; }
        LStKen LStKen { get; }
        Protokoll Protokoll { get; }
        ProtokollAnforderung ProtokollAnforderung { get; }
        UStVAen UStVAen { get; }
        ZusammenfassendeMeldungen ZusammenfassendeMeldungen { get; }
        Summensatz Summensatz { get; }
        LStBStorni LStBStorni { get; }
    }

    [ComVisible(true)]
    [Guid("E7FFC6B3-9EC6-49AD-97F7-4324379B29B3")]
    public interface INutzdatenBlock
    {
        /// <summary>
        /// A block bundles its own fields, a header, the payload data and a settable status
        /// collection.
        /// </summary>
        Felder Felder { get; set; }
        Nutzdaten Nutzdaten { get; }
        NutzdatenHeader NutzdatenHeader { get; }
        NutzdatenStatusse NutzdatenStatusse { get; set; }
    }

    [ComVisible(true)]
    [Guid("D09B01CA-1B81-4C00-8C4E-EB20F1E51553")]
    public interface INutzdatenBloecke
    {
        void Clear();
        int Count { get; }
        NutzdatenBlock this[string key, int index = 0] { get; set; }
        [DispId(-4)]
        IEnumerator GetValuesEnumerator();
    }

    [ComVisible(true)]
    [Guid("BBCF6798-388E-406C-B933-E4CE80A0406C")]
    public interface INutzdatenHeader
    {
        Felder Felder { get; }
    }

    [ComVisible(true)]
    [Guid("450D905A-30C5-4F22-9A43-A5B57382FA50")]
    public interface INutzdatenStatus
    {
        Felder Felder { get; set; }
    }

    [ComVisible(true)]
    [Guid("2BF4CDB9-EC98-4AD5-8A8E-3538349FB7BF")]
    public interface INutzdatenStatusse
    {
        void Clear();
        int Count { get; }
        NutzdatenStatus this[string key, int index = 0] { get; set; }
        [DispId(-4)]
        IEnumerator GetValuesEnumerator();
    }

    [ComVisible(true)]
    [Guid("93C3FF83-4C0E-4E3F-9E75-5EBEA08CD3B1")]
    public interface IProtokoll
    {
        /// <summary>
        /// The protocol can hold a Datenteil and a list of data blocks, and both can be replaced by
        /// the client.
        /// </summary>
        Datenteil Datenteil { get; set; }
        Felder Felder { get; set; }
        NutzdatenBloecke NutzdatenBloecke { get; set; }
    }

    [ComVisible(true)]
    [Guid("3BF84874-8ACE-4B9A-9284-648E283BA150")]
    public interface IProtokollAnforderung
    {
        Felder Felder { get; }
    }

    [ComVisible(true)]
    [Guid("6E5B04B6-617F-4A3C-8C72-B5E5F8A0B638")]
    public interface ISicherheitsstick
    {
        Felder Felder { get; set; }
    }

    [ComVisible(true)]
    [Guid("CBB15167-E9DA-43D8-816E-307116387F33")]
    public interface ISicherheitssticks
    {
        /// <summary>
        /// As with the card collection, this collection declares its own lookup operation that
        /// returns a bool, next to the standard collection members.
        /// </summary>
        bool GetSignatureSticks();
        int Count { get; }
        void Clear();
        Sicherheitsstick this[string key, int index = 0] { get; set; }
        [DispId(-4)]
        IEnumerator GetValuesEnumerator();
    }

    [ComVisible(true)]
    [Guid("989AE09B-A409-4F5D-97E6-FAA5CCF9B9B1")]
    public interface ISignatur
    {
        /// <summary>
        /// Signatur groups the card and stick collections, and both are settable.
        /// </summary>
        Karten Karten { get; set; }
        Sicherheitssticks Sicherheitssticks { get; set; }
    }

    [ComVisible(true)]
    [Guid("FCB3C440-98AE-4713-8C80-4815C2919E37")]
    public interface ISummensatz
    {
        Felder Felder { get; set; }
    }

    [ComVisible(true)]
    [Guid("67F4FDB3-976E-415A-ABE3-FAEE29B13BF7")]
    public interface ITransferHeader
    {
        Felder Felder { get; set; }
    }

    [ComVisible(true)]
    [Guid("34C9E6FC-B809-438D-9284-86C43EF0A747")]
    public interface IUStVA
    {
        Felder Felder { get; }
    }

    [ComVisible(true)]
    [Guid("12924D55-FCAE-4703-9EC1-B982C81DB999")]
    public interface IUStVAen
    {
        void Clear();
        int Count { get; }
        UStVA this[string key, int index = 0] { get; set; }
        [DispId(-4)]
        IEnumerator GetValuesEnumerator();
    }

    [ComVisible(true)]
    [Guid("C6F06F2E-3B40-4D19-83C1-F759F1FC52B0")]
    public interface IZusammenfassendeMeldung
    {
        Felder Felder { get; }
    }

    [ComVisible(true)]
    [Guid("E48DD6C7-BAE7-461A-AA7B-2E40E79863F6")]
    public interface IZusammenfassendeMeldungen
    {
        void Clear();
        int Count { get; }
        ZusammenfassendeMeldung this[string key, int index = 0] { get; set; }
        [DispId(-4)]
        IEnumerator GetValuesEnumerator();
    }

    [ComVisible(true)]
    [Guid("39C4F813-1000-4678-9524-F0D4601F9E93")]
    public interface IEricLog
    {
        Felder Felder { get; }
    }

    [ComVisible(true)]
    [Guid("033E3233-FA4E-48C2-8745-160434F96154")]
    public interface IEricLogs
    {
        void Clear();
        int Count { get; }
        EricLog this[string key, int index = 0] { get; set; }
        [DispId(-4)]
        IEnumerator GetValuesEnumerator();
    }

    [ComVisible(true)]
    [Guid("BA394940-1D15-4EED-9A8D-C5B795F7C827")]
    public interface IFinanzaemter
    {
        void Clear();
        int Count { get; }
        /// <summary>
        /// Alongside the standard collection members, this collection carries a Bundesland string
        /// that clients can read and set.
        /// </summary>
        string Bundesland { get; set; }
        Finanzamt this[string key, int index = 0] { get; set; }
        [DispId(-4)]
        IEnumerator GetValuesEnumerator();
    }

    [ComVisible(true)]
    [Guid("9945016B-296D-4EEE-B17B-C84F4EFC7097")]
    public interface IFinanzamt
    {
        Felder Felder { get; set; }
    }
}
