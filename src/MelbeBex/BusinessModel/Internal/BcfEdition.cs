/*
 * Declares an internal class holding only an empty nested class.
 */
using System.Diagnostics.CodeAnalysis;

namespace MelbeBex.BusinessModel.Internal
{
    internal class BcfEdition
    {
        internal class C1
        {
        }
    }
}
