/*
 * Groups one payload unit: a header, a Nutzdaten bundle, a free Felder collection and a
 * NutzdatenStatusse collection. All four are created by the parameterless constructor, which lets
 * the type serve as an item of the keyed lists, since their new() constraint needs one.
 */
using System;
using System.Runtime.InteropServices;

namespace Renlarex.Shared.Elster
{
	[ComVisible(true)]
	[ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(INutzdatenBlock))]
	[Guid("E6E3B05C-6631-4A14-AAFD-C1A42D22A8FC")]
    public class NutzdatenBlock : INutzdatenBlock
    {
        private NutzdatenHeader _nutzdatenHeader;
        private Nutzdaten _nutzdaten;
        private Felder _felder;
        private NutzdatenStatusse _nutzdatenStatusse;

        public NutzdatenBlock()
        {
            _nutzdatenHeader = new NutzdatenHeader();
            _nutzdaten = new Nutzdaten();
            _felder = new Felder();
            _nutzdatenStatusse = new NutzdatenStatusse();
        }

        /// <summary>
        /// Header and Nutzdaten are get-only and keep their constructor instances. Felder and
        /// NutzdatenStatusse can be replaced, and then their getters return whatever was assigned,
        /// including null.
        /// </summary>
        public NutzdatenHeader NutzdatenHeader
        {
            get
            {
                return _nutzdatenHeader;
            }
        }

        public Nutzdaten Nutzdaten
        {
            get
            {
                return _nutzdaten;
            }
        }

        public Felder Felder
        {
            get
            {
                return _felder;
            }
            set
            {
                _felder = value;
            }
        }

        public NutzdatenStatusse NutzdatenStatusse
        {
            get
            {
                return _nutzdatenStatusse;
            }
            set
            {
                _nutzdatenStatusse = value;
            }
        }
    }
}
