/*
 * Keyed collection of whole Bereitstellungen collections, built on ListDatenartBereitstellung. It
 * implements IBereitstellungen but rejects that interface's two-argument indexer.
 */
namespace Renlarex.Shared.Elster
{
    using System;
    using System.Runtime.InteropServices;

    [ComVisible(false)]
    public class DatenartBereitstellung : ListDatenartBereitstellung<String, Bereitstellungen>, IBereitstellungen
    {
        public DatenartBereitstellung() : base()
        {
        }

        /// <summary>
        /// Both get and set throw NotSupportedException, because entries here are Bereitstellungen
        /// collections, not single Bereitstellung objects.
        /// </summary>
        Bereitstellung IBereitstellungen.this[string key, int index]
        {
            get
            {
                throw new NotSupportedException();
            }
            set
            {
                throw new NotSupportedException();
            }
        }
    }
}
