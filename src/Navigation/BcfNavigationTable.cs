/*
 * A table that creates its rows as BcfNavigationRow. That is why AddNewRow and CreateNewRow, which
 * hide the base methods, can cast the base results to the typed row.
 */
using System.Collections.Generic;
using MelbeBex.BusinessModel;

namespace MelbeBex.ViewModel.Forms.Navigation
{
    internal class BcfNavigationTable : BcfTable<BcfNavigationRow>
    {
      public BcfNavigationTable(BcfTableBuilder builder) : base(builder)
      {
      }

      protected override BcfNavigationRow CreateRow(BcfRowBuilder builder)
      {
          return new BcfNavigationRow(builder);
      }

      public BcfNavigationRow AddNewRow(Dictionary<string, object> initialValues = null)
      {
          return (BcfNavigationRow)base.AddNewRow(initialValues);
      }

      public BcfNavigationRow CreateNewRow()
      {
          return (BcfNavigationRow)base.CreateNewRow();
      }
    }
}
