/*
 * Carries the inputs a table view is built from, in one of two shapes. The first is a view over a
 * whole table with a view type and an optional row filter. The second is a ChildView under a
 * parent row view that follows a relation. Fields that belong only to the other shape stay null or
 * false.
 */
namespace MelbeBex.ViewModel.Forms {
    using System;
    using MelbeBex.BusinessModel;

    public sealed class BcfTableViewBuilder {
        internal readonly BcfRowView ParentRowView;
        internal readonly BcfRelation Relation;
        internal readonly bool AddChildRows;

        internal readonly BcfTable Table;
        internal readonly Func<BcfRowView, bool> FilterFunction;
        internal readonly BcfViewManager ViewManager;

        internal BcfTableViewBuilder(BcfViewManager viewManager, BcfTable table, BcfTableViewType viewType)
            : this(viewManager, table, viewType, null) {
        }

        internal BcfTableViewBuilder(BcfViewManager viewManager, BcfTable table, BcfTableViewType viewType, Func<BcfRowView, bool> filterFunction) {
            ViewType = viewType;
            ViewManager = viewManager;
            Table = table;
            FilterFunction = filterFunction;
        }

        internal BcfTableViewBuilder(BcfViewManager viewManager, BcfRowView parentRowView, BcfRelation relation, bool addChildRows) {
            ViewType = BcfTableViewType.ChildView;
            ParentRowView = parentRowView;
            ViewManager = viewManager;
            Relation = relation;
            AddChildRows = addChildRows;
            // A child view always shows the relation's child table, so Table is taken from the
            // relation rather than passed in, and relation must not be null.
            Table = relation.ChildTable;
        }

        public BcfTableViewType ViewType { get; private set; }
    }
}
