/*
 * Orders items by each sort description in turn, reading the property through its
 * PropertyDescriptor; the first nonzero result decides. If every key ties, the items themselves
 * are compared in ascending order. CompareValues puts null first in ascending order, then tries
 * culture-aware string comparison, then IComparable on either side, then hash codes.
 * WithSortDirection reduces each result to its sign and flips it for descending.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using MelbeBex.BusinessModel;

namespace MelbeBex.ViewModel.Forms
{
	/// <summary>
	///     BcfRowViewをBcfListに格納したリストをソートするための独自もの
	/// </summary>
	/// <remarks>
	///     ちょっと嫌な実装だけど、仕方ない気もする
	/// </remarks>
	public class BcfListSortComparer<T>:IComparer<T>
	{
		public BcfListSortComparer(ListSortDescriptionCollection sorts)
		{
			sortsField = sorts;
		}

		private readonly ListSortDescriptionCollection sortsField;

		#region IComparer<T> メンバ

		public int Compare(T x, T y)
		{
			foreach (ListSortDescription sort in sortsField)
			{
				var xValue = sort.PropertyDescriptor.GetValue(x);
				var yValue = sort.PropertyDescriptor.GetValue(y);

				int result = CompareValues(xValue, yValue, sort.SortDirection);
				if (result != 0)
				{
					return result;
				}
			}

			// When all keys tie, the items go through CompareValues' fallbacks, so rows with equal
			// keys still get an order.
			return CompareValues(x, y, ListSortDirection.Ascending);
		}
		#endregion

		private static int CompareValues(object a, object b, ListSortDirection sortDirection)
		{
			a = a.ToNull();
			b = b.ToNull();

			if ((a == null) && (b == null))
			{
				return 0;
			}
			else if (a == null)
			{
				// With Ascending, a null a gives -1, so nulls sort first; Descending moves them to
				// the end.
				return WithSortDirection(-1, sortDirection);
			}
			else if (b == null)
			{
				return WithSortDirection(+1, sortDirection);
			}
			else
			{
				// NullでないときはIComparableが来る……（たぶん）
				var aStr = a as string;
				var bStr = b as string;
				if (aStr != null && bStr != null)
				{
					return WithSortDirection(
						System.StringComparer.CurrentCulture.Compare(aStr, bStr),
						sortDirection);
				}

				var aIComparable = a as IComparable;
				if (aIComparable != null)
				{
					return WithSortDirection(
						aIComparable.CompareTo(b),
						sortDirection);
				}

				var bIComparable = b as IComparable;
				if (bIComparable != null)
				{
					// b.CompareTo(a) is seen from b's side, so it is negated to express a relative
					// to b: a result of +1 becomes -1 when a should come first.
					return WithSortDirection(
						-bIComparable.CompareTo(a),
						sortDirection);
				}

				var aRow = a as BcfRowView;
				var bRow = b as BcfRowView;
				if (aRow != null && bRow != null)
				{
					// Virtual rows compare by their own hash code, and other rows by the hash code
					// of the row returned by GetRow.
					return WithSortDirection(
						 System.StringComparer.CurrentCulture.Compare(
							aRow.IsVirtual() ? aRow.GetHashCode() : aRow.GetRow().GetHashCode(),
							bRow.IsVirtual() ? bRow.GetHashCode() : bRow.GetRow().GetHashCode()),
						sortDirection);
				}

				// IDの比較抜きは不安アッタので、ハッシュ値の比較で代用……
				return WithSortDirection(
					 System.StringComparer.CurrentCulture.Compare(a.GetHashCode(), b.GetHashCode()),
					sortDirection);
			}
		}

		private static int WithSortDirection(int result, ListSortDirection sortDirection)
		{
			// Only the sign is kept: CompareTo of Int16, Byte or Char returns the difference.
			result = Math.Sign(result);
			return sortDirection == ListSortDirection.Ascending ? result : -result;
		}
	}
}
