/*
 * Defines the string-keyed, COM-exposed list of LStA entries; all behaviour comes from the generic
 * base ListLStAen.
 */
using System;
using System.Runtime.InteropServices;

namespace Renlarex.Shared.Elster
{
    /// <summary>
    /// Auflistung der Lohnsteueranmeldungen.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(ILStAen))]
    [Guid("9357CE24-746D-4FC8-86E5-3513DC22337A")]
    public class LStAen : ListLStAen<string, LStA>, ILStAen
    {
        public LStAen()
        {
        }
    }
}
