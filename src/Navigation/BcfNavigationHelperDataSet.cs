/*
 * A data set with two tables, BcfNavigation and BcfView, built by a registered table factory,
 * whose transactions are NavigationTransaction instances. Copy builds a new data set and
 * reproduces the first view row and all of its navigation rows inside one transaction, then
 * relinks each row to its source. The remaining methods clear or trim the undo and redo stacks of
 * the data set's undo repository.
 */
using MelbeBex.BusinessModel;
using MelbeBex.BusinessModel.Behaviors;

using System.Linq;
using System.Collections.Generic;

using MelbeBex.BusinessModel.Design;

namespace MelbeBex.ViewModel.Forms.Navigation
{
    public class BcfNavigationHelperDataSet : BcfDataSet
    {
        private static BcfDataSetSetup AddTableFactory(BcfDataSetSetup dataSetSetup)
        {
            // This is static so it can run in the constructor initializer and add the factory
            // before the base constructor uses the setup. The table lookups in the constructor
            // depend on it.
            dataSetSetup.BehaviorItems.Add(GetTableFactory());
            return dataSetSetup;
        }

        private BcfNavigationHelperDataSet(BcfDataSetSetup dataSetSetup)
            : base(AddTableFactory(dataSetSetup))
        {
            // These names and casts must match the registrations in GetTableFactory.
            BcfNavigationTable = (BcfNavigationTable)Tables["BcfNavigation"];
            BcfViewTable = (BcfViewTable)Tables["BcfView"];
        }

        internal BcfNavigationTable BcfNavigationTable { get; private set; }

        internal BcfViewTable BcfViewTable { get; private set; }

        private static BcfDataSetTableFactory GetTableFactory()
        {
            var factory = new BcfDataSetTableFactory();

            factory.Register("BcfNavigation", builder => new BcfNavigationTable(builder));
            factory.Register("BcfView", builder => new BcfViewTable(builder));

            return factory;
        }

        internal class NavigationTransaction : BcfTransaction
        {
            protected internal NavigationTransaction(BcfTransactionBuilder builder) : base(builder)
            {
            }

            /// <summary>
            /// Makes the protected compensation repository reachable for navigation code.
            /// </summary>
            public MelbeBex.BusinessModel.UndoRedo.BcfUndoRedoCollection CompensationRepository { get { return base.CompensationRepository; } }
        }

        private class NavigationTransactionFactory : BcfDataSetTransactionFactory
        {
            protected override BcfTransaction CreateTransaction(BcfTransactionBuilder builder)
            {
                return new NavigationTransaction(builder);
            }
        }

        internal BcfNavigationHelperDataSet()
            : this(GetDataSetSetup())
        {
        }

        private static BcfNavigationHelperDataSetSetup GetDataSetSetup()
        {
            return new BcfNavigationHelperDataSetSetup()
            {
                BehaviorItems =
                    {
                        new NavigationTransactionFactory()
                    }
            };
        }

        internal BcfNavigationHelperDataSet Copy()
        {
            var copy = new BcfNavigationHelperDataSet();

            // Only the first view row is copied, and First throws if the view table is empty.
            var sourceView = BcfViewTable.First();

            var t = copy.BeginTransaction();

            var viewRow = copy.BcfViewTable.AddNewRow(new Dictionary<string, object> { { "Id", sourceView.Id }, { "ViewState", sourceView.ViewState } });
            // Maps each source navigation row to its copy, so that source links can point at rows
            // inside the new data set.
            var rowDictionary = new Dictionary<BcfNavigationRow, BcfNavigationRow>();

            foreach (var sourceRow in sourceView.GetAllSourcesRows())
            {
                // Row and RowView copy the same weak-reference values, so the copy points at the
                // same rows and row views as the source.
                var row = copy.BcfNavigationTable.AddNewRow(new Dictionary<string, object>
                    {
                        { "Key", sourceRow.Key },
                        { "Row", sourceRow.Row },
                        { "RowView", sourceRow.RowView}
                    }
                    );

                row.AllSourcesRow = viewRow;

                rowDictionary.Add(sourceRow, row);

                if (sourceRow.SourcesRow != null)
                {
                    // A row's source must already have been copied earlier in this loop, or the
                    // dictionary lookup throws KeyNotFoundException.
                    row.SourcesRow = rowDictionary[sourceRow.SourcesRow];
                }
            }

            t.Commit();

            return copy;
        }

        public void ClearUndoRepository()
        {
            Behavior.UndoRepository.ClearUndo();
            Behavior.UndoRepository.ClearRedo();
        }

        public void RemoveLastUndoItem()
        {
            // Pops only when there is something to pop, so an empty stack is left as it is.
            if (Behavior.UndoRepository.CanUndo())
                Behavior.UndoRepository.PopUndo();
        }

        public void RemoveLastRedoItem()
        {
            if (Behavior.UndoRepository.CanRedo())
                Behavior.UndoRepository.PopRedo();
        }
    }
}
