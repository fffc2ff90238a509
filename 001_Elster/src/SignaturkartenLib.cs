/*
 * Finds smart cards and security sticks through the PC/SC functions in winscard and writes each
 * reader name and card ATR into caller-supplied collections. GetSignaturkarten and
 * GetSicherheitssticks both run through Fill, which clears the target, calls FindCards and numbers
 * the results from "1". FindCards sorts readers by whether their name contains STICK or TOKEN and
 * reads each ATR with ReadAtr. The PC/SC context is created on first use and kept in _context
 * across calls until FreeLib releases it, and IsLibLocked reports whether one is held. Failures
 * are reported to Elster.Errors through Fail.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace Renlarex.Shared.Elster
{
    /// <summary>
    /// Zugriff auf Kartenleser, Signaturkarten und Sicherheitssticks ueber PC/SC (winscard).
    /// </summary>
    [ComVisible(false)]
    public class SignaturkartenLib
    {
        /// <summary>
        /// Return codes are uint because the error values exceed int.MaxValue; Fail casts them to
        /// int, which in the default unchecked context yields negative numbers.
        /// </summary>
        private const uint SCARD_S_SUCCESS = 0;
        private const uint SCARD_SCOPE_USER = 0;
        private const uint SCARD_SHARE_SHARED = 2;
        /// <summary>
        /// Combines T0 and T1, so SCardConnect may settle on either protocol.
        /// </summary>
        private const uint SCARD_PROTOCOL_T0_T1 = 3;
        private const uint SCARD_LEAVE_CARD = 0;
        private const uint SCARD_E_INVALID_HANDLE = 0x80100003;
        private const uint SCARD_E_NO_SMARTCARD = 0x8010000C;
        private const uint SCARD_E_NO_READERS_AVAILABLE = 0x8010002E;
        private const uint SCARD_E_SERVICE_STOPPED = 0x8010001E;
        private const uint SCARD_W_REMOVED_CARD = 0x80100069;

        [DllImport("winscard", CharSet = CharSet.Ansi)]
        private static extern uint SCardEstablishContext(uint dwScope, IntPtr r1, IntPtr r2, out IntPtr phContext);

        [DllImport("winscard", CharSet = CharSet.Ansi)]
        private static extern uint SCardReleaseContext(IntPtr hContext);

        [DllImport("winscard", CharSet = CharSet.Ansi)]
        private static extern uint SCardListReaders(IntPtr hContext, string mszGroups, byte[] mszReaders, ref uint pcchReaders);

        [DllImport("winscard", CharSet = CharSet.Ansi)]
        private static extern uint SCardConnect(IntPtr hContext, string szReader, uint dwShareMode, uint dwPreferredProtocols, out IntPtr phCard, out uint pdwActiveProtocol);

        [DllImport("winscard", CharSet = CharSet.Ansi)]
        private static extern uint SCardStatus(IntPtr hCard, byte[] szReaderName, ref uint pcchReaderLen, out uint pdwState, out uint pdwProtocol, byte[] pbAtr, ref uint pcbAtrLen);

        [DllImport("winscard", CharSet = CharSet.Ansi)]
        private static extern uint SCardDisconnect(IntPtr hCard, uint dwDisposition);

        /// <summary>
        /// IntPtr.Zero means no context is held; FindCards sets it, failures that invalidate it
        /// reset it, and FreeLib releases it.
        /// </summary>
        private IntPtr _context = IntPtr.Zero;

        /// <summary>
        /// Receives errors through Fail; when null, failures show only in the false or null return
        /// values.
        /// </summary>
        public ElsterLib Elster { get; set; }

        /// <summary>
        /// Fills karten with readers whose names contain neither STICK nor TOKEN; on false the
        /// collection has been cleared and gets no entries.
        /// </summary>
        public bool GetSignaturkarten(Karten karten)
        {
            return Fill(false, karten.Clear, key => karten[key].Felder);
        }

        /// <summary>
        /// Like GetSignaturkarten, but only readers whose names contain STICK or TOKEN, ignoring
        /// case.
        /// </summary>
        public bool GetSicherheitssticks(Sicherheitssticks sticks)
        {
            return Fill(true, sticks.Clear, key => sticks[key].Felder);
        }

        public bool IsLibLocked()
        {
            return _context != IntPtr.Zero;
        }

        /// <summary>
        /// Having no context counts as success. SCARD_E_INVALID_HANDLE is accepted as well, since
        /// the handle is unusable anyway, and _context is cleared then too; any other error leaves
        /// _context set, so IsLibLocked stays true and a later call can try again.
        /// </summary>
        public bool FreeLib()
        {
            if (_context == IntPtr.Zero) return true;
            try
            {
                uint rc = SCardReleaseContext(_context);
                TraceLog.Debug("SCardReleaseContext: 0x" + rc.ToString("X8"));
                if (rc != SCARD_S_SUCCESS && rc != SCARD_E_INVALID_HANDLE) return Fail(rc);
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                // A missing winscard is reported as Fail(null) and leaves _context unchanged.
                return Fail(null);
            }
            _context = IntPtr.Zero;
            return true;
        }

        private bool Fill(bool sticks, Action clear, Func<string, Felder> item)
        {
            // Clearing first means a failed search leaves an empty collection rather than stale
            // entries.
            clear();
            List<KeyValuePair<string, string>> found = FindCards(sticks);
            // Keys follow reader order: with two hits, index 1 writes found[0] under "1" and index
            // 2 writes found[1] under "2".
            for (int index = 1; found != null && index <= found.Count; index++)
            {
                item(index.ToString())["Kartenleser"].Wert = found[index - 1].Key;
                item(index.ToString())["ATR"].Wert = found[index - 1].Value;
            }
            // Also true when nothing was found, because FindCards then returns an empty list
            // rather than null.
            return found != null;
        }

        /// <summary>(Kartenleser, ATR) je Leser mit Karte; sticks: nur Leser mit "Stick"/"Token" im Namen, sonst nur die anderen. null bei Fehler.</summary>
        private List<KeyValuePair<string, string>> FindCards(bool sticks)
        {
            var result = new List<KeyValuePair<string, string>>();
            try
            {
                uint rc = SCARD_S_SUCCESS;
                if (_context == IntPtr.Zero)
                {
                    rc = SCardEstablishContext(SCARD_SCOPE_USER, IntPtr.Zero, IntPtr.Zero, out _context);
                    TraceLog.Debug("SCardEstablishContext: 0x" + rc.ToString("X8"));
                    // Resetting _context means a failed call leaves no handle that IsLibLocked or
                    // FreeLib would treat as held.
                    if (rc != SCARD_S_SUCCESS) { _context = IntPtr.Zero; Fail(rc); return null; }
                }
                uint length = 0;
                // The first call passes no buffer and only asks for the length in characters; the
                // second fills a buffer of that size.
                rc = SCardListReaders(_context, null, null, ref length);
                byte[] buffer = new byte[length];
                if (rc == SCARD_S_SUCCESS) rc = SCardListReaders(_context, null, buffer, ref length);
                TraceLog.Debug("SCardListReaders: 0x" + rc.ToString("X8"));
                // No readers is not an error: the empty list lets Fill report success with no
                // entries.
                if (rc == SCARD_E_NO_READERS_AVAILABLE) return result;
                if (rc != SCARD_S_SUCCESS)
                {
                    // These codes mean the context can no longer be used, so it is dropped and the
                    // next call establishes a fresh one.
                    if (rc == SCARD_E_INVALID_HANDLE || rc == SCARD_E_SERVICE_STOPPED) _context = IntPtr.Zero;
                    Fail(rc);
                    return null;
                }
                // The buffer holds NUL-separated names ending in an extra NUL; RemoveEmptyEntries
                // drops the terminators, so "A\0B\0\0" yields A and B.
                foreach (string reader in Encoding.Default.GetString(buffer, 0, (int)length).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string upper = reader.ToUpperInvariant();
                    // With sticks true only names containing STICK or TOKEN pass, with false only
                    // the others.
                    if ((upper.Contains("STICK") || upper.Contains("TOKEN")) != sticks) continue;
                    string atr;
                    rc = ReadAtr(reader, out atr);
                    TraceLog.Debug("Kartenleser '" + reader + "': 0x" + rc.ToString("X8") + " ATR " + atr);
                    // An empty reader or a removed card only skips that reader; any other code
                    // aborts the whole search with null and discards readers already found.
                    if (rc == SCARD_E_NO_SMARTCARD || rc == SCARD_W_REMOVED_CARD) continue;
                    if (rc != SCARD_S_SUCCESS) { Fail(rc); return null; }
                    result.Add(new KeyValuePair<string, string>(reader, atr));
                }
                return result;
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                TraceLog.Debug("winscard: " + ex.Message);
                Fail(null);
                return null;
            }
        }

        /// <summary>
        /// Returns the code of the connect or status call; atr stays empty unless SCardStatus
        /// succeeds.
        /// </summary>
        private uint ReadAtr(string reader, out string atr)
        {
            atr = string.Empty;
            IntPtr card;
            uint protocol, state;
            uint rc = SCardConnect(_context, reader, SCARD_SHARE_SHARED, SCARD_PROTOCOL_T0_T1, out card, out protocol);
            if (rc != SCARD_S_SUCCESS) return rc;
            byte[] bytes = new byte[36];
            uint atrLength = (uint)bytes.Length, nameLength = 0;
            // A null name buffer with length 0 asks only for state, protocol and ATR; atrLength
            // comes back as the real ATR length.
            rc = SCardStatus(card, null, ref nameLength, out state, out protocol, bytes, ref atrLength);
            // The bytes become hex digits without separators, e.g. 3B and 8F give "3B8F".
            if (rc == SCARD_S_SUCCESS) atr = BitConverter.ToString(bytes, 0, (int)atrLength).Replace("-", string.Empty);
            // Runs whether or not the status call succeeded and leaves the card as it is; its
            // result is ignored, so callers see the status code.
            SCardDisconnect(card, SCARD_LEAVE_CARD);
            return rc;
        }

        /// <summary>Meldet einen PC/SC-Fehler (rc) bzw. die fehlende Bibliothek (rc == null) an Elster.Errors.</summary>
        private bool Fail(uint? rc)
        {
            // Without Elster the error is not recorded. A missing library goes in with code -1 and
            // the text ErrorMissingSignatrkartenLib as third argument; a PC/SC code goes in cast
            // to int with a hex message as second argument. Returning false lets callers write
            // return Fail(rc).
            if (Elster != null)
            {
                if (rc == null) Elster.Errors.Add(-1, null, "ErrorMissingSignatrkartenLib");
                else Elster.Errors.Add((int)rc.Value, "PC/SC-Fehler 0x" + rc.Value.ToString("X8"), null);
            }
            return false;
        }
    }
}
