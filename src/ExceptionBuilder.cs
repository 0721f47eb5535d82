/*
 * Central factory for the exceptions this namespace raises, so each error kind keeps one fixed
 * message in one place. Every method only builds and returns a new exception and never throws it,
 * so callers write "throw ExceptionBuilder.X(...)". Messages that embed a caller's value are
 * formatted with the current culture. Some methods also fill in the exception's parameter name,
 * and others leave it unset.
 */
using System;
using System.Globalization;

namespace MelbeBex.ViewModel.Forms
{
    internal static class ExceptionBuilder
    {
        public static NotSupportedException NotSupported()
        {
            return new NotSupportedException();
        }

        /// <summary>
        /// The type is written into the message through its string form, and paramName becomes the
        /// ArgumentException's ParamName, not part of the text.
        /// </summary>
        public static ArgumentException PropertyNotFound(string propertyName, Type type, string paramName)
        {
            return new ArgumentException(
                string.Format(
                CultureInfo.CurrentCulture,
                "property '{0}' not found in {1} properties",
                propertyName, type),
                paramName);
        }

        /// <summary>
        /// Used when an override of CreateBindingSource returns null instead of a binding source.
        /// </summary>
        public static InvalidOperationException CreateBindingSourceReturnedNull()
        {
            return new InvalidOperationException("CreateBindingSource() must not return null");
        }

        /// <summary>
        /// The given name becomes the ObjectDisposedException's object name.
        /// </summary>
        public static ObjectDisposedException ObjectDisposed(string objectName)
        {
            return new ObjectDisposedException(objectName);
        }

        public static ArgumentException ParentBindingSourceNotFound()
        {
            return new ArgumentException("parent binding source not found");
        }

        public static ArgumentException RelationNameNotInParentRelations()
        {
            return new ArgumentException("relationName is not in tables parent relations");
        }

        /// <summary>
        /// The value passed in is used as the ParamName, and the message text stays fixed.
        /// </summary>
        public static ArgumentException UniqueNameRequired(string name)
        {
            return new ArgumentException("unique name required", name);
        }

        public static ArgumentException TableNameNotInDefaultViews()
        {
            return new ArgumentException("tableName not an item of DefaultViews");
        }

        public static ArgumentException InvalidRowState()
        {
            return new ArgumentException("the specified row in in invalid state for this operation");
        }

        public static ArgumentException RowNotInTable()
        {
            return new ArgumentException("the specified row does not belongs to this table");
        }

        /// <summary>
        /// The message tells the caller to call BcfTableViewBase.RemoveVirtualRowView() instead.
        /// </summary>
        public static InvalidOperationException CannotDeleteVirtualRow()
        {
            return new InvalidOperationException("cannot delete virtual row. use BcfTableViewBase.RemoveVirtualRowView()");
        }

        public static ArgumentException NotVirtual()
        {
            return new ArgumentException("the specified row view is not virtual");
        }

        /// <summary>
        /// Unlike PropertyNotFound, no parameter name is set, so ParamName stays null.
        /// </summary>
        public static ArgumentException ColumnNameNotFound(string columnName)
        {
            return new ArgumentException(
                string.Format(
                    CultureInfo.CurrentCulture,
                    "Column '{0}' not found",
                    columnName));
        }

        /// <summary>
        /// The parameter name is fixed to "dataMember" whatever argument the caller passes.
        /// </summary>
        public static ArgumentException UnknownDataMember(string dataMember)
        {
            return new ArgumentException(
                string.Format(
                    CultureInfo.CurrentCulture,
                    "unknown datamember '{0}'",
                    dataMember),
                "dataMember");
        }

        public static ArgumentException NoDefaultViewForRow()
        {
            return new ArgumentException("there is no default view for row");
        }

        public static InvalidOperationException InstanceIsLocked()
        {
            return new InvalidOperationException("instance is locked");
        }

        /// <summary>
        /// The text reads "{0} is abstract", so callers pass the name of the type parameter that
        /// resolved to an abstract type.
        /// </summary>
        public static InvalidOperationException NonAbstractTypeExpected(string typeParam)
        {
            return new InvalidOperationException(
                string.Format(
                  CultureInfo.CurrentCulture,
                  "{0} is abstract",
                  typeParam));
        }

        /// <summary>
        /// The table name is put into the message so the table whose view constructor was not found
        /// can be identified.
        /// </summary>
        public static InvalidOperationException ViewConstructorNotFound(string tableName)
        {
            return new InvalidOperationException(
                string.Format(
                    CultureInfo.CurrentCulture,
                    "constructor not found for '{0}'",
                    tableName));
        }
    }
}
