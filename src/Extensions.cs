/*
 * Converts between null and DBNull.Value in each direction and tests for either one, used when
 * values pass between binding and row cells.
 */
using System;

namespace MelbeBex.ViewModel.Forms
{
    internal static class Extensions
    {
        public static object ToNull(this object o)
        {
            return o != DBNull.Value ? o : null;
        }

        public static object ToDbNull(this object o)
        {
            return o ?? DBNull.Value;
        }

        public static bool IsNullOrDbNull(this object o)
        {
            return (o == null || o == DBNull.Value);
        }
    }
}
