/*
 * Groups one Felder, one Datenteil and one NutzdatenBloecke object, each created empty in the
 * constructor. The properties stay non-null until a caller replaces them through a setter, and the
 * setters accept null.
 */
namespace Renlarex.Shared.Elster
{
    public class OttoDaten
    {
        private Felder _felder;
        private Datenteil _datenteil;
        private NutzdatenBloecke _nutzdatenBloecke;

        public OttoDaten()
        {
            _felder = new Felder();
            _datenteil = new Datenteil();
            _nutzdatenBloecke = new NutzdatenBloecke();
        }

        public Felder Felder
        {
            get { return _felder; }
            set { _felder = value; }
        }

        public Datenteil Datenteil
        {
            get { return _datenteil; }
            set { _datenteil = value; }
        }

        public NutzdatenBloecke NutzdatenBloecke
        {
            get { return _nutzdatenBloecke; }
            set { _nutzdatenBloecke = value; }
        }
    }
}
