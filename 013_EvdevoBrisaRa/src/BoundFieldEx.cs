/*
 * Grid-bound column that, when its flag is set, converts DateTime cell values to the server's
 * local time before display; other values pass through unchanged.
 */
using Evdevo.BrisaRa;
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
namespace Evdevo.BrisaRa
{
	public class BoundFieldEx : BoundField
	{
		public bool ShouldConvertDateTimesToLocal
		{
			get;
			set;
		}
		protected override object GetValue(Control controlContainer)
		{
			object value = base.GetValue(controlContainer);
			// Only boxed DateTime values are converted; ToLocalTime treats a value of Unspecified
			// kind as UTC and returns a Local one unchanged.
			if (this.ShouldConvertDateTimesToLocal && value is DateTime)
			{
				value = ((DateTime)value).ToLocalTime();
			}
			return value;
		}
	}
}
