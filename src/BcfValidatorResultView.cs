using System.Collections.Generic;
using System.Globalization;

using MelbeBex.BusinessModel;

namespace MelbeBex.ViewModel.Forms
{
    /// <summary>
    /// View for a <see cref="BcfValidatorResult"/>.
    /// </summary>
    public class BcfValidatorResultView
    {
        private readonly BcfValidatorResult validatorResultField;
        internal protected BcfValidatorResultView(BcfValidatorResult validatorResult)
        {
            validatorResultField = validatorResult;
            // The field is assigned before the null check, but the constructor throws, so no
            // instance with a null result exists.
            if (validatorResult == null)
                throw new System.ArgumentNullException("validatorResult");
        }

        public BcfValidatorResult GetValidatorResult()
        {
            return validatorResultField;
        }

        /// <summary>
        /// Derived classes can override this methd to perform initialization at safe times.
        /// </summary>
        internal protected virtual void Initialize()
        {

        }

        /// <summary>
        /// Derived classes can override this methd to perform cleanup at safe times.
        /// </summary>
        internal protected virtual void Cleanup()
        {

        }

        public IEnumerable<BcfCell> GetCellsTagged()
        {
            return GetValidatorResult().GetCellsTagged();
        }

        public virtual string MessageText
        {
            get
            {
                var cellContent = GetValidatorResult().CellContent;

                // Messages without parameters are returned unformatted, so braces in them are kept
                // as written.
                if (cellContent.Message.FormatParameters.Length == 0)
                    return cellContent.Message.FormatString;

                string messageText;

                try
                {
                    messageText = string.Format(CultureInfo.CurrentCulture,
                        cellContent.Message.FormatString,
                        cellContent.Message.FormatParameters);
                }
                catch (System.FormatException)
                {
                    messageText = string.Format(CultureInfo.CurrentCulture,
                        "formatting '{0}' failed",
                        cellContent.Message.FormatString);
                }

                return messageText;
            }
        }

        // A validator object, used to check a cell in some way.
        public BcfValidatorBase GetValidator()
        {
            return GetValidatorResult().CellContent.ValidatorCell.Validator;
        }

        // The affected row, sometimes related to other rows, and even tables.
        public BcfRow GetValidatingRow()
        {
            return GetValidatorResult().CellContent.ValidatorCell.ValidatingRow;
        }

        public BcfTable GetValidatingTable()
        {
            // Goes through the validating row, so a row without table affects this result.
            return GetValidatorResult().CellContent.ValidatorCell.ValidatingRow.GetTable();
        }

        public BcfValidatorCell GetValidatorCell()
        {
            return GetValidatorResult().CellContent.ValidatorCell;
        }
    }
}
