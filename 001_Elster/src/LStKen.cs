/*
 * Gives COM clients a concrete, non-generic collection of LStK entries keyed by string, inheriting
 * all storage and lookup from ListLStKen.
 */
using System;
using System.Runtime.InteropServices;

namespace Renlarex.Shared.Elster
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(ILStKen))]
    [Guid("3EE0312B-D88D-4B37-8610-951274B10683")]
    public class LStKen : ListLStKen<string, LStK>, ILStKen
    {
        #region constructor
        public LStKen()
        {}
        #endregion constructor
    }
}
