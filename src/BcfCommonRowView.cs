/*
 * Supplies a row view that reports per-column validation messages through IDataErrorInfo, and a
 * table view whose row factory builds those rows.
 */
using System.ComponentModel;
using MelbeBex.BusinessModel;

namespace MelbeBex.ViewModel.Forms
{
	public class BcfCommonRowView : BcfRowView, IDataErrorInfo
	{
		public BcfCommonRowView(BcfRowViewBuilder builder) : base(builder)
		{
		}

		string IDataErrorInfo.this[string columnName]
		{
			get { return GetColumnError(columnName); }
		}

		string IDataErrorInfo.Error
		{
			// No row-level message is reported; only the per-column messages from GetColumnError
			// surface.
			get { return string.Empty; }
		}
	}

	[ToolboxItem(false)]
	public sealed class BcfCommonTableView : BcfTableViewBase<BcfCommonRowView>
	{
		public BcfCommonTableView(BcfTableViewBuilder builder) : base(builder)
		{
		}

		protected override BcfCommonRowView CreateRowView(BcfRowViewBuilder rowViewBuilder)
		{
			return new BcfCommonRowView(rowViewBuilder);
		}
	}
}
