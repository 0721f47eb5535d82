/*
 * Keeps a map from table name to a table view type, its row view type and a constructor, and
 * builds views from that map. When a table has no entry of its own, lookups fall back to the entry
 * under the empty name. The shared Default instance registers BcfCommonTableView as that fallback
 * and is then locked, so later registrations on it throw. Instances made with the public
 * constructor start empty and unlocked, with no fallback until RegisterDefaultViewType is called.
 */
namespace MelbeBex.ViewModel.Forms {
    using System;
    using System.Collections.Generic;
    using MelbeBex.BusinessModel;

    public class BcfTableViewFactory {
        internal static readonly BcfTableViewFactory Default = new BcfTableViewFactory(true);

        private readonly Dictionary<string, Tuple<Type, Type, Func<BcfTableViewBuilder, BcfTableViewBase>>> viewTypesField; //< (TableName, (BcfTableViewBase<>,  BcfRowView, Constructor))

        public BcfTableViewFactory() {
            viewTypesField = new Dictionary<string, Tuple<Type, Type, Func<BcfTableViewBuilder, BcfTableViewBase>>>();
        }

        private BcfTableViewFactory(bool asDefault)
            : this() {
            RegisterDefaultViewType();
            LockInstance();
        }

        /// <summary>
        /// Once this is set, every registration throws, and nothing shown clears it again.
        /// </summary>
        private bool lockedField;

        internal void LockInstance() {
            lockedField = true;
        }

        #region RegisterType

        public void RegisterDefaultViewType() {
            if(lockedField)
                throw ExceptionBuilder.InstanceIsLocked();
            RegisterViewType<BcfCommonTableView>(String.Empty, (BcfTableViewBuilder b) => new BcfCommonTableView(b));
        }

        public void RegisterViewType<TTableViewBase>(string tableName, Func<BcfTableViewBuilder, TTableViewBase> viewConstructor) where TTableViewBase : BcfTableViewBase {
            if(tableName == null)
                throw new ArgumentNullException("tableName");
            if(lockedField)
                throw ExceptionBuilder.InstanceIsLocked();
            var viewBaseType = typeof(TTableViewBase);
            if(viewBaseType.IsAbstract)
                throw ExceptionBuilder.NonAbstractTypeExpected("TTableViewBase");
            if(viewConstructor == null)
                throw ExceptionBuilder.ViewConstructorNotFound(tableName);

            // For example, FooTableView deriving from BcfTableViewBase<FooRowView> is not generic
            // itself, so the walk moves to its base type, which matches, and FooRowView becomes
            // the row view type.
            var genericViewBase = GetGenericViewBase(viewBaseType);
            var rowViewType = genericViewBase.GetGenericArguments()[0];
            // Dictionary.Add throws ArgumentException when the name is already registered, so each
            // table name, including the empty default, can be registered only once.
            viewTypesField.Add(tableName, new Tuple<Type, Type, Func<BcfTableViewBuilder, BcfTableViewBase>>(viewBaseType, rowViewType, viewConstructor));
        }

        private Type GetGenericViewBase(Type type) {
            if(type.IsGenericType && type.GetGenericTypeDefinition() == typeof(BcfTableViewBase<>))
                return type;
            return GetGenericViewBase(type.BaseType);
        }

        #endregion RegisterType

        #region GetType

        /// <summary>
        /// Returns null when neither the name nor the empty default is registered, and
        /// GetTableViewType and GetRowViewType pass that null on. A null name makes TryGetValue
        /// throw ArgumentNullException.
        /// </summary>
        private Tuple<Type, Type, Func<BcfTableViewBuilder, BcfTableViewBase>> GetTypeEntry(string tableName) {
            Tuple<Type, Type, Func<BcfTableViewBuilder, BcfTableViewBase>> t;
            if(viewTypesField.TryGetValue(tableName, out t))
                return t;
            viewTypesField.TryGetValue(String.Empty, out t); //Default
            return t;
        }

        internal Type GetTableViewType(string tableName) {
            var t = GetTypeEntry(tableName);
            return t == null ? null : t.Item1;
        }

        internal Type GetRowViewType(string tableName) {
            var t = GetTypeEntry(tableName);
            return t == null ? null : t.Item2;
        }

        private Func<BcfTableViewBuilder, BcfTableViewBase> GetConstructor(string tableName) {
            var t = GetTypeEntry(tableName);
            return t == null ? null : t.Item3;
        }

        #endregion GetType

        #region CreateView

        internal BcfTableViewBase CreateView(string tableName, BcfTableViewBuilder tableViewBuilder) {
            // Needs an entry for the name or a default. The returned view is whatever the
            // registered constructor builds from the builder.
            return GetConstructor(tableName)(tableViewBuilder);
        }

        #endregion CreateView
    }
}
