using System;
using System.Runtime.InteropServices;

namespace Renlarex.Shared.Elster
{
    /// <summary>
    /// Changing this Guid breaks COM clients built against this interface.
    /// </summary>
    [ComVisible(true)]
    [Guid("B1EF3411-E4DD-4592-8B8B-700099AD083E")]
    public interface ILStKen
    {
        // Define the methodes and properties of this interface.

        #region methodes
        int Count { get; }
        LStK GetItem(string key, int index);
        void Clear();
        #endregion methodes
    }
}
