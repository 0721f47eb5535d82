using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MelbeBex.BusinessModel.Behaviors;

namespace MelbeBex.BusinessModel
{
    /// <summary>
    /// A rule over the rows of one table, added to the table's behaviour items. Whenever a commit,
    /// undo or redo touches a row of the table, the validator checks it; a failure tags the cells
    /// of the columns the validator names.
    /// </summary>
    public abstract class BcfValidatorBase : BcfTableBehaviorItemBase
    {
        private readonly string[] columnNamesField;

        protected BcfValidatorBase(params string[] columnNames)
        {
            this.columnNamesField = columnNames;
        }

        /// <summary>
        /// Checks a row; returns what is wrong with it, or null when it is valid.
        /// </summary>
        protected abstract BcfValidatorMessage Validate(BcfRow row);

        internal BcfValidatorMessage ValidateInternal(BcfRow row)
        {
            return this.Validate(row);
        }

        internal bool Tags(string columnName)
        {
            return this.columnNamesField.Contains(columnName);
        }

        internal IEnumerable<BcfCell> GetTaggedCells(BcfRow row)
        {
            return this.columnNamesField.Select(name => row[name]);
        }
    }

    /// <summary>
    /// A message as a format string and its parameters.
    /// </summary>
    public sealed class BcfValidatorMessage
    {
        private readonly string formatStringField;
        private readonly object[] formatParametersField;

        public BcfValidatorMessage(string formatString, params object[] formatParameters)
        {
            this.formatStringField = formatString;
            this.formatParametersField = formatParameters ?? new object[0];
        }

        public string FormatString
        {
            get { return this.formatStringField; }
        }

        public object[] FormatParameters
        {
            get { return this.formatParametersField; }
        }

        internal bool SameAs(BcfValidatorMessage other)
        {
            return this.formatStringField == other.formatStringField && this.formatParametersField.SequenceEqual(other.formatParametersField);
        }
    }

    /// <summary>
    /// A validator applied to a row; equal for the same validator and row.
    /// </summary>
    public sealed class BcfValidatorCell
    {
        private readonly BcfValidatorBase validatorField;
        private readonly BcfRow validatingRowField;

        internal BcfValidatorCell(BcfValidatorBase validator, BcfRow validatingRow)
        {
            this.validatorField = validator;
            this.validatingRowField = validatingRow;
        }

        public BcfValidatorBase Validator
        {
            get { return this.validatorField; }
        }

        public BcfRow ValidatingRow
        {
            get { return this.validatingRowField; }
        }

        public override bool Equals(object obj)
        {
            var other = obj as BcfValidatorCell;
            return other != null && other.validatorField == this.validatorField && other.validatingRowField == this.validatingRowField;
        }

        public override int GetHashCode()
        {
            return this.validatorField.GetHashCode() ^ this.validatingRowField.GetHashCode();
        }
    }

    /// <summary>
    /// What a validator found wrong with a row.
    /// </summary>
    public sealed class BcfValidatorCellContent
    {
        private readonly BcfValidatorCell validatorCellField;
        private readonly BcfValidatorMessage messageField;

        internal BcfValidatorCellContent(BcfValidatorCell validatorCell, BcfValidatorMessage message)
        {
            this.validatorCellField = validatorCell;
            this.messageField = message;
        }

        public BcfValidatorCell ValidatorCell
        {
            get { return this.validatorCellField; }
        }

        public BcfValidatorMessage Message
        {
            get { return this.messageField; }
        }
    }

    public sealed class BcfValidatorResult
    {
        private readonly BcfValidatorCellContent cellContentField;

        internal BcfValidatorResult(BcfValidatorCellContent cellContent)
        {
            this.cellContentField = cellContent;
        }

        public BcfValidatorCellContent CellContent
        {
            get { return this.cellContentField; }
        }

        /// <summary>
        /// The cells of the validating row in the columns the validator names.
        /// </summary>
        public IEnumerable<BcfCell> GetCellsTagged()
        {
            return this.cellContentField.ValidatorCell.Validator.GetTaggedCells(this.cellContentField.ValidatorCell.ValidatingRow);
        }
    }

    public enum BcfValidatorResultCollectionChangeAction
    {
        Add,
        Remove,
        Modify,
    }

    public class BcfValidatorResultCollectionChangedEventArgs : EventArgs
    {
        private readonly BcfValidatorResultCollectionChangeAction actionField;
        private readonly BcfValidatorResult validatorResultField;

        internal BcfValidatorResultCollectionChangedEventArgs(BcfValidatorResultCollectionChangeAction action, BcfValidatorResult validatorResult)
        {
            this.actionField = action;
            this.validatorResultField = validatorResult;
        }

        public BcfValidatorResultCollectionChangeAction Action
        {
            get { return this.actionField; }
        }

        /// <summary>
        /// The result added, removed, or put in place of the one for the same validator cell.
        /// </summary>
        public BcfValidatorResult ValidatorResult
        {
            get { return this.validatorResultField; }
        }
    }

    /// <summary>
    /// The validation results of a data set, one for each validator cell that fails. Changes are
    /// announced when the data set releases its events.
    /// </summary>
    public sealed class BcfValidatorResultCollection : IEnumerable<BcfValidatorResult>
    {
        private readonly BcfDataSet dataSetField;
        private readonly List<BcfValidatorResult> resultsField = new List<BcfValidatorResult>();

        public event EventHandler<BcfValidatorResultCollectionChangedEventArgs> ValidatorCellContentCollectionChanged;

        internal BcfValidatorResultCollection(BcfDataSet dataSet)
        {
            this.dataSetField = dataSet;
        }

        /// <summary>
        /// Checks each row with the validators of its table; a row no longer in its table passes.
        /// </summary>
        internal void Validate(IEnumerable<BcfRow> rows)
        {
            foreach (BcfRow row in rows)
            {
                foreach (BcfValidatorBase validator in row.GetTable().Behavior.Validators)
                {
                    this.Update(new BcfValidatorCell(validator, row), row.IsAttached ? validator.ValidateInternal(row) : null);
                }
            }
        }

        private void Update(BcfValidatorCell validatorCell, BcfValidatorMessage message)
        {
            int index = this.resultsField.FindIndex(result => result.CellContent.ValidatorCell.Equals(validatorCell));
            BcfValidatorResult oldResult = index == -1 ? null : this.resultsField[index];
            List<BcfValidatorCellContent> tags = validatorCell.ValidatingRow.ValidationTags;
            if (message == null)
            {
                if (oldResult != null)
                {
                    this.resultsField.RemoveAt(index);
                    tags.Remove(oldResult.CellContent);
                    this.Notify(BcfValidatorResultCollectionChangeAction.Remove, oldResult);
                }
                return;
            }
            if (oldResult != null && oldResult.CellContent.Message.SameAs(message))
            {
                return;
            }
            var newResult = new BcfValidatorResult(new BcfValidatorCellContent(validatorCell, message));
            if (oldResult == null)
            {
                this.resultsField.Add(newResult);
                tags.Add(newResult.CellContent);
                this.Notify(BcfValidatorResultCollectionChangeAction.Add, newResult);
            }
            else
            {
                this.resultsField[index] = newResult;
                tags[tags.IndexOf(oldResult.CellContent)] = newResult.CellContent;
                this.Notify(BcfValidatorResultCollectionChangeAction.Modify, newResult);
            }
        }

        /// <summary>
        /// Queues the change, then a validation change of each cell the result tags.
        /// </summary>
        private void Notify(BcfValidatorResultCollectionChangeAction action, BcfValidatorResult result)
        {
            var e = new BcfValidatorResultCollectionChangedEventArgs(action, result);
            this.dataSetField.Notify(() =>
            {
                var handler = this.ValidatorCellContentCollectionChanged;
                if (handler != null)
                {
                    handler(this, e);
                }
            });
            foreach (BcfCell cell in result.GetCellsTagged())
            {
                this.dataSetField.Notify(() => cell.Row.OnCellChanged(new BcfCellChangedEventArgs(cell, BcfCellChangeType.ValidationChanged)));
            }
        }

        public IEnumerator<BcfValidatorResult> GetEnumerator()
        {
            return this.resultsField.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
