/*
 * COM-visible collection of Eigenschaft items keyed by string. All behaviour comes from
 * ListEigenschaften, and the public parameterless constructor lets COM clients create it.
 */
using System;
using System.Runtime.InteropServices;

namespace Renlarex.Shared.Elster
{
    /// <summary>
    /// Auflistung der Eigenschaften (Attribute) eines Feldes.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(IEigenschaften))]
    [Guid("EDD0B641-44D3-4A12-9057-F82C63AED2B7")]
    public class Eigenschaften : ListEigenschaften<string, Eigenschaft>, IEigenschaften
    {
        public Eigenschaften()
        {
        }
    }
}
