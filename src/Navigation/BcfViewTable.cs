/*
 * A table that creates its rows as BcfViewRow, so its AddNewRow and CreateNewRow can cast the base
 * results to the typed row.
 */
using System.Collections.Generic;
using MelbeBex.BusinessModel;

namespace MelbeBex.ViewModel.Forms.Navigation
{
  internal class BcfViewTable : BcfTable<BcfViewRow>
  {
    public BcfViewTable(BcfTableBuilder builder) : base(builder)
    {
    }

    protected override BcfViewRow CreateRow(BcfRowBuilder builder)
    {
        return new BcfViewRow(builder);
    }

    public BcfViewRow AddNewRow(Dictionary<string, object> initialValues = null)
    {
        return (BcfViewRow)base.AddNewRow(initialValues);
    }

    public BcfViewRow CreateNewRow()
    {
        return (BcfViewRow)base.CreateNewRow();
    }
  }
}
