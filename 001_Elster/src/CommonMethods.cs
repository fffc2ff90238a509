/*
 * Shared helpers for building and reading Elster XML. SetTagValue and SetAttributValue fill a
 * child node from a value or a fallback, and attach it to a parent only when something ended up
 * set. The other members check a path, read a UTF-8 file, test text for well-formed XML, decrypt a
 * Base64 AES export whose key comes from a passphrase in Einstellungen.xml, and flatten exception
 * chains. DecryptString uses GetExceptionMessage for its TraceLog entry; apart from that, the
 * members do not depend on each other.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Runtime.InteropServices;

namespace Renlarex.Shared.Elster
{
    /// <summary>
    /// Gemeinsame Hilfsmethoden der Elster-Klassen.
    /// </summary>
    [ComVisible(false)]
    public class CommonMethods
    {
        // Schluesselableitung der verschluesselten Exportdateien (AES, Base64); die Passphrase steht in Einstellungen.xml
        private static readonly byte[] CryptSalt = Encoding.ASCII.GetBytes("ElsterLib");

        /// <summary>
        /// The given value wins over the fallback. If both are empty, InnerText is left as it was,
        /// so a node that already holds text is still appended. The return value is true only when
        /// the child was attached. For example, tagValue "" and defaultValue "GZIP" give a child
        /// with text GZIP, appended, and true.
        /// </summary>
        public bool SetTagValue(ref XmlNode parentNode, XmlNode childNode, string tagValue, string defaultValue)
        {
            bool returnValue = false;
            if (parentNode != null && childNode != null)
            {
                if (!string.IsNullOrEmpty(tagValue))
                {
                    childNode.InnerText = tagValue;
                }
                else if (!string.IsNullOrEmpty(defaultValue))
                {
                    childNode.InnerText = defaultValue;
                }

                // Nodes named AuslandsPLZ are attached even with empty text, so an element that
                // carries only attributes survives. Appending a node that is already in the tree
                // moves it rather than duplicating it.
                if (childNode.Name == "AuslandsPLZ" || !string.IsNullOrEmpty(childNode.InnerText))
                {
                    parentNode.AppendChild(childNode);
                    returnValue = true;
                }
            }
            return returnValue;
        }

        /// <summary>
        /// Same precedence as SetTagValue, but applied to the attribute. The child is attached to
        /// the parent only once the attribute has a non-empty value, so repeated calls on one child
        /// simply move it to the end of the parent.
        /// </summary>
        public bool SetAttributValue(ref XmlNode parentNode, ref XmlNode childNode, XmlAttribute attribute, string attributeValue, string defaultValue)
        {
            bool returnValue = false;
            if (parentNode != null && childNode != null && attribute != null)
            {
                if (!string.IsNullOrEmpty(attributeValue))
                {
                    attribute.Value = attributeValue;
                }
                else if (!string.IsNullOrEmpty(defaultValue))
                {
                    attribute.Value = defaultValue;
                }

                if (!string.IsNullOrEmpty(attribute.Value))
                {
                    childNode.Attributes.Append(attribute);
                    parentNode.AppendChild(childNode);
                    returnValue = true;
                }
            }
            return returnValue;
        }

        public bool FileExists(string path)
        {
            // Null or empty paths return false without touching the file system.
            return !string.IsNullOrEmpty(path) && File.Exists(path);
        }

        public string ReadUtf8File(string path)
        {
            return File.ReadAllText(path, Encoding.UTF8);
        }

        /// <summary>
        /// Prueft, ob der Text ein XML-Dokument ist; fuehrende Leerzeichen und BOM werden entfernt.
        /// </summary>
        public bool IsXml(ref string xmlString)
        {
            bool returnValue = false;
            if (!string.IsNullOrEmpty(xmlString))
            {
                // The trimmed string is written back through ref even when the result is false, so
                // callers see it without a leading BOM or whitespace. For example, a BOM plus two
                // spaces plus "<a/>" becomes "<a/>" and returns true.
                xmlString = xmlString.TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
                if (xmlString.StartsWith("<"))
                {
                    try
                    {
                        // Only XmlException is caught and logged; any other exception from parsing
                        // reaches the caller.
                        new XmlDocument().LoadXml(xmlString);
                        returnValue = true;
                    }
                    catch (XmlException ex)
                    {
                        TraceLog.Debug(string.Format("IsXml(): {0}", ex.Message));
                    }
                }
            }
            return returnValue;
        }

        /// <summary>
        /// Entschluesselt eine verschluesselte Exportdatei (Base64, AES).
        /// </summary>
        public string DecryptString(string value)
        {
            string returnValue = string.Empty;
            try
            {
                byte[] cipher = Convert.FromBase64String(value.Trim());
                XmlDocument einstellungen = new XmlDocument();
                einstellungen.Load(Path.Combine(Path.GetDirectoryName(typeof(CommonMethods).Assembly.Location), "Einstellungen.xml"));
                string passphrase = einstellungen.SelectSingleNode("/Einstellungen/Exportpassphrase")?.InnerText;
                using (Rfc2898DeriveBytes keyBytes = new Rfc2898DeriveBytes(passphrase, CryptSalt, 1000))
                using (Aes aes = Aes.Create())
                {
                    // Key and IV come from one PBKDF2 stream with 1000 iterations and CryptSalt.
                    // The first 32 bytes become the AES-256 key and the next 16 the IV, so the
                    // order of these two calls is part of the format.
                    aes.Key = keyBytes.GetBytes(32);
                    aes.IV = keyBytes.GetBytes(16);
                    using (ICryptoTransform decryptor = aes.CreateDecryptor())
                    {
                        // Aes.Create defaults apply, which are CBC mode with PKCS7 padding.
                        returnValue = Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipher, 0, cipher.Length));
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure, including a null value, invalid Base64, a missing file, a missing
                // passphrase or a decryption error, is logged and yields an empty string, which
                // looks the same as an empty plaintext.
                TraceLog.Debug(string.Format("DecryptString(): {0}", GetExceptionMessage(ex)));
            }
            return returnValue;
        }

        public string GetExceptionMessage(Exception ex)
        {
            StringBuilder message = new StringBuilder();
            // Walks from the outer exception to the innermost one. For example, outer "A" with
            // inner "B" gives "A -> B", and a null exception gives "".
            while (ex != null)
            {
                if (message.Length > 0)
                {
                    message.Append(" -> ");
                }
                message.Append(ex.Message);
                ex = ex.InnerException;
            }
            return message.ToString();
        }
    }
}
