using System;
using System.Collections.Generic;
using System.Linq;

namespace MelbeBex.BusinessModel.Behaviors
{
    /// <summary>
    /// A behaviour item of a data set setup.
    /// </summary>
    public abstract class BcfDataSetBehaviorItemBase
    {
    }

    /// <summary>
    /// The undo and redo stacks of a data set. Committed transactions are pushed onto the undo
    /// stack while change tracking is on.
    /// </summary>
    public interface IBcfDataSetUndoRepository
    {
        void PushUndo(BcfTransaction transaction);

        void PushRedo(BcfTransaction transaction);

        BcfTransaction PopUndo();

        BcfTransaction PopRedo();

        void ClearUndo();

        void ClearRedo();

        bool CanUndo();

        bool CanRedo();
    }

    /// <summary>
    /// Builds the tables registered by name; the data set builds every other table as a plain
    /// <see cref="BcfTable"/>.
    /// </summary>
    public class BcfDataSetTableFactory : BcfDataSetBehaviorItemBase
    {
        private readonly Dictionary<string, Func<BcfTableBuilder, BcfTable>> constructorsField = new Dictionary<string, Func<BcfTableBuilder, BcfTable>>();

        public void Register(string tableName, Func<BcfTableBuilder, BcfTable> tableConstructor)
        {
            this.constructorsField.Add(tableName, tableConstructor);
        }

        internal BcfTable CreateTable(string tableName, BcfTableBuilder builder)
        {
            Func<BcfTableBuilder, BcfTable> tableConstructor;
            return this.constructorsField.TryGetValue(tableName, out tableConstructor) ? tableConstructor(builder) : new BcfTable(builder);
        }
    }

    /// <summary>
    /// Makes every transaction of its data set, the implicit ones included.
    /// </summary>
    public class BcfDataSetTransactionFactory : BcfDataSetBehaviorItemBase
    {
        protected virtual BcfTransaction CreateTransaction(BcfTransactionBuilder builder)
        {
            return new BcfTransaction(builder);
        }

        internal BcfTransaction CreateTransactionInternal(BcfTransactionBuilder builder)
        {
            return this.CreateTransaction(builder);
        }
    }

    /// <summary>
    /// The behaviour items a data set was built with.
    /// </summary>
    public sealed class BcfDataSetBehavior
    {
        private readonly IBcfDataSetUndoRepository undoRepositoryField;
        private readonly BcfDataSetTableFactory tableFactoryField;
        private readonly BcfDataSetTransactionFactory transactionFactoryField;

        internal BcfDataSetBehavior(IEnumerable<BcfDataSetBehaviorItemBase> items)
        {
            this.undoRepositoryField = items.OfType<IBcfDataSetUndoRepository>().FirstOrDefault();
            this.tableFactoryField = items.OfType<BcfDataSetTableFactory>().FirstOrDefault() ?? new BcfDataSetTableFactory();
            this.transactionFactoryField = items.OfType<BcfDataSetTransactionFactory>().FirstOrDefault() ?? new BcfDataSetTransactionFactory();
        }

        /// <summary>
        /// The undo repository item, or null when the setup has none.
        /// </summary>
        public IBcfDataSetUndoRepository UndoRepository
        {
            get { return this.undoRepositoryField; }
        }

        internal BcfDataSetTableFactory TableFactory
        {
            get { return this.tableFactoryField; }
        }

        internal BcfDataSetTransactionFactory TransactionFactory
        {
            get { return this.transactionFactoryField; }
        }
    }
}
