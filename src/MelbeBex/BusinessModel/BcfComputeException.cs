/*
 * Creates the exceptions the data model throws. A refused change gives a BcfComputeException with
 * a message formatted in the current culture. A transaction opened or ended out of turn gives an
 * InvalidOperationException instead.
 */
using System;
using System.Globalization;

namespace MelbeBex.BusinessModel
{
    /// <summary>
    /// Thrown when the model refuses a change; the data is left as it was.
    /// </summary>
    [Serializable]
    public class BcfComputeException : Exception
    {
        public BcfComputeException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Builds the exceptions of the data model; call sites write "throw BcfExceptionBuilder.X()".
    /// </summary>
    internal static class BcfExceptionBuilder
    {
        public static BcfComputeException CannotSet(BcfColumn column)
        {
            return Compute("column '{0}' cannot be set", column.Name);
        }

        public static BcfComputeException ValueRefused(BcfColumn column, object value)
        {
            // The value is placed first in the text. For example, column Amount and value "x" give
            // "value 'x' refused by column 'Amount'".
            return Compute("value '{1}' refused by column '{0}'", column.Name, value);
        }

        public static BcfComputeException DuplicateKey(BcfTable table)
        {
            return Compute("duplicate primary key in table '{0}'", table.Name);
        }

        public static InvalidOperationException TransactionNotCurrent()
        {
            return new InvalidOperationException("the transaction is not the current transaction of its data set");
        }

        public static InvalidOperationException TransactionOpen()
        {
            return new InvalidOperationException("a transaction is already open");
        }

        /// <summary>
        /// Formatting uses the current culture, so numbers and dates in the arguments appear as the
        /// user's locale writes them.
        /// </summary>
        private static BcfComputeException Compute(string format, params object[] args)
        {
            return new BcfComputeException(string.Format(CultureInfo.CurrentCulture, format, args));
        }
    }
}
