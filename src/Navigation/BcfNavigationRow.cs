/*
 * Typed accessors over a navigation row's cells: a string key, weak references to a row and to a
 * row view, the "Sources" relation linking the row to one parent and to its children, and the
 * "AllSources" link to its owning view row. Weak references let an entry point at rows and views
 * without keeping them alive.
 */
using System;
using System.Collections.Generic;
using MelbeBex.BusinessModel;
using System.Linq;

namespace MelbeBex.ViewModel.Forms.Navigation
{
    internal class BcfNavigationRow : BcfRow
    {
      protected internal BcfNavigationRow(BcfRowBuilder builder) : base (builder)
      {
      }

      public string Key { get { return (string)this["Key"].Value; } }

      public WeakReference<BcfRowView> RowView
      {
          get { return (WeakReference<BcfRowView>)this["RowView"].Value; }
          set { this["RowView"].Value = value; }
      }

      public WeakReference<BcfRow> Row
      {
          get { return (WeakReference<BcfRow>)this["Row"].Value; }
          set { this["Row"].Value = value; }
      }

      public IEnumerable<BcfNavigationRow> GetSourcesRows()
      {
          return GetRelatedRowsCell("Sources").ChildRows.Cast<BcfNavigationRow>();
      }

      public void AddSourcesRow(BcfNavigationRow row)
      {
          GetRelatedRowsCell("Sources").AddChildRow(row);
      }

      public BcfNavigationRow SourcesRow
      {
          get { return (BcfNavigationRow)GetRelatedRowCell("Sources").ParentRow; }
          // This link is the same "Sources" relation that AddSourcesRow fills from the parent's
          // side.
          set { GetRelatedRowCell("Sources").ParentRow = value; }
      }

      public BcfViewRow AllSourcesRow
      {
          get { return (BcfViewRow)GetRelatedRowCell("AllSources").ParentRow; }
          set { GetRelatedRowCell("AllSources").ParentRow = value; }
      }
    }
}
