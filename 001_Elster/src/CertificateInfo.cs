/*
 * Opens a password-protected certificate file with X509Certificate2 and copies its descriptive
 * values into string properties. Set Path and Pin, then call DetectCertificateInfo; the properties
 * change only when it returns true. Each property is also writable, so a caller can fill them
 * without a file.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace Renlarex.Shared.Elster
{
    public class CertificateInfo
    {
        private string _path;
        private string _pin;
        private string _subject;
        private string _issuer;
        private string _issuerName;
        private string _version;
        private string _notBefore;
        private string _notAfter;
        private string _thumbprint;
        private string _serialNumber;
        private string _friendlyName;

        /// <summary>
        /// Returns false and changes nothing when the file is missing or the PIN is empty. A wrong
        /// PIN or an unreadable file makes the X509Certificate2 constructor throw a
        /// CryptographicException, which is not caught here.
        /// </summary>
        public bool DetectCertificateInfo()
        {
            bool lReturn = false;
            CommonMethods lCommonMethods = new CommonMethods();
            if (lCommonMethods != null
                && lCommonMethods.FileExists(_path)
                && !string.IsNullOrEmpty(_pin))
            {
                // The PIN serves as the file's password.
                X509Certificate2 lCert = new X509Certificate2(_path, _pin);
                if (lCert != null)
                {
                    _subject = lCert.Subject;
                    _issuer = lCert.Issuer;
                    _issuerName = lCert.IssuerName.ToString();
                    _version = lCert.Version.ToString();
                    // Validity dates are local times formatted with the current culture, so the
                    // strings can differ between machines.
                    _notBefore = lCert.NotBefore.ToString();
                    _notAfter = lCert.NotAfter.ToString();
                    _thumbprint = lCert.Thumbprint;
                    _serialNumber = lCert.SerialNumber;
                    _friendlyName = lCert.FriendlyName;
                    lReturn = true;
                }
            }
            return lReturn;
        }
        public string Path
        {
            get { return _path; }
            set { _path = value; }
        }

        public string Pin
        {
            get { return _pin; }
            set { _pin = value; }
        }

        public string Subject
        {
            get { return _subject; }
            set { _subject = value; }
        }

        public string Issuer
        {
            get { return _issuer; }
            set { _issuer = value; }
        }

        public string IssuerName
        {
            get { return _issuerName; }
            set { _issuerName = value; }
        }

        public string Version
        {
            get { return _version; }
            set { _version = value; }
        }

        public string NotBefore
        {
            get { return _notBefore; }
            set { _notBefore = value; }
        }

        public string NotAfter
        {
            get { return _notAfter; }
            set { _notAfter = value; }
        }

        public string Thumbprint
        {
            get { return _thumbprint; }
            set { _thumbprint = value; }
        }

        public string SerialNumber
        {
            get { return _serialNumber; }
            set { _serialNumber = value; }
        }

        public string FriendlyName
        {
            get { return _friendlyName; }
            set { _friendlyName = value; }
        }
    }
}
