/*
 * Typed accessors over a view row: a GUID Id, an object-array view state, and the navigation rows
 * linked through the AllSources relation. The navigation data set's Copy reads all three.
 */
using System;
using System.Collections.Generic;
using MelbeBex.BusinessModel;
using System.Linq;

namespace MelbeBex.ViewModel.Forms.Navigation
{
    internal class BcfViewRow : BcfRow
    {
      protected internal BcfViewRow(BcfRowBuilder builder) : base (builder)
      {
      }

      public object[] ViewState
      {
          get { return (object[])this["ViewState"].Value; }
          set { this["ViewState"].Value = value; }
      }

      public Guid Id { get { return (Guid)this["Id"].Value; } }

      public IEnumerable<BcfNavigationRow> GetAllSourcesRows()
      {
          return GetRelatedRowsCell("AllSources").ChildRows.Cast<BcfNavigationRow>();
      }

      public void AddAllSourcesRow(BcfNavigationRow row)
      {
          GetRelatedRowsCell("AllSources").AddChildRow(row);
      }
    }
}
