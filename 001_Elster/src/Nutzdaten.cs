/*
 * Bundles one container for each kind of payload this object can carry, eleven in all. Every
 * container is created in the constructor, so no getter returns null at first. The getters hand
 * out the same instance each time, so callers fill or read a container in place rather than
 * assigning it. Only Datenabholung and Summensatz have setters and can be swapped for another
 * instance, or for null.
 */
using System;
using System.Runtime.InteropServices;

namespace Renlarex.Shared.Elster
{
	/// <summary>
	/// Nutzdatenobjekt, welches aus der GDT-Bibliothek geliefert werden kann.
	/// </summary>
	[ComVisible(true)]
	[ComDefaultInterface(typeof(INutzdaten))]
	[Guid("658989B6-B729-410F-893E-A56EBD00F9B3")]
	public class Nutzdaten : INutzdaten
    {
        /// <summary>
        /// One field per payload kind. None is reassigned outside the constructor except
        /// _datenabholung and _summensatz.
        /// </summary>
        private EUERen _eueren;
        private UStVAen _ustvaen;
        private LStAen _lstaen;
        private LStKen _lstken;
        private LStBen _lstben;
        private ProtokollAnforderung _protokollAnforderung;
        private Protokoll _protokoll;
        private Datenabholung _datenabholung;
        private ZusammenfassendeMeldungen _zusammenfassendeMeldungen;
        private Summensatz _summensatz;
        private LStBStorni _lstStorni;

        /// <summary>
        /// Creating every container up front means callers need no null check before writing
        /// through a get-only property.
        /// </summary>
        public Nutzdaten()
        {
            _eueren = new EUERen();
            _ustvaen = new UStVAen();
            _lstaen = new LStAen();
            _lstken = new LStKen();
            _lstben = new LStBen();
            _protokollAnforderung = new ProtokollAnforderung();
            _protokoll = new Protokoll();
            _datenabholung = new Datenabholung();
            _zusammenfassendeMeldungen = new ZusammenfassendeMeldungen();
            _summensatz = new Summensatz();
            _lstStorni = new LStBStorni();
        }

        public EUERen EUERen
        {
            get
            {
                return _eueren;
            }
        }

        public UStVAen UStVAen
        {
            get
            {
                return _ustvaen;
            }
        }

        public LStAen LStAen
        {
            get
            {
                return _lstaen;
            }
        }

        public LStKen LStKen
        {
            get
            {
                return _lstken;
            }
        }

        public LStBen LStBen
        {
            get
            {
                return _lstben;
            }
        }

        public ProtokollAnforderung ProtokollAnforderung
        {
            get
            {
                return _protokollAnforderung;
            }
        }

        public Protokoll Protokoll
        {
            get
            {
                return _protokoll;
            }
        }

        public Datenabholung Datenabholung
        {
            get
            {
                return _datenabholung;
            }
            // Replacing the instance drops whatever was collected in the previous one, and a null
            // value makes the getter return null.
            set
            {
                _datenabholung = value;
            }
        }

        public ZusammenfassendeMeldungen ZusammenfassendeMeldungen
        {
            get
            {
                return _zusammenfassendeMeldungen;
            }
        }

        public Summensatz Summensatz
        {
            get
            {
                return _summensatz;
            }
            // The same holds here: the assigned instance, or null, is what later reads of
            // Summensatz return.
            set
            {
                _summensatz = value;
            }
        }

        public LStBStorni LStBStorni
        {
            get
            {
                return _lstStorni;
            }
        }
    }
}
