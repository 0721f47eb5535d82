using System;
using MelbeBex.BusinessModel.UndoRedo;

namespace MelbeBex.BusinessModel
{
    /// <summary>
    /// Carries what a transaction is built from; only a data set creates one.
    /// </summary>
    public sealed class BcfTransactionBuilder
    {
        internal readonly BcfDataSet DataSet;

        internal BcfTransactionBuilder(BcfDataSet dataSet)
        {
            this.DataSet = dataSet;
        }
    }

    /// <summary>
    /// A unit of change of a data set. Its notifications wait until it is committed; a rollback
    /// takes its changes back and drops them.
    /// </summary>
    public class BcfTransaction
    {
        private readonly BcfDataSet dataSetField;
        private readonly BcfUndoRedoCollection compensationRepositoryField = new BcfUndoRedoCollection();

        protected internal BcfTransaction(BcfTransactionBuilder builder)
        {
            this.dataSetField = builder.DataSet;
        }

        /// <summary>
        /// The changes of the transaction in the order they were made.
        /// </summary>
        protected BcfUndoRedoCollection CompensationRepository
        {
            get { return this.compensationRepositoryField; }
        }

        internal BcfUndoRedoCollection Items
        {
            get { return this.compensationRepositoryField; }
        }

        public void Commit()
        {
            this.dataSetField.Commit(this);
        }

        /// <summary>
        /// Takes back the changes, newest first, after the exception that stopped the transaction.
        /// </summary>
        public void Rollback(Exception exception)
        {
            this.dataSetField.Rollback(this);
        }
    }
}
