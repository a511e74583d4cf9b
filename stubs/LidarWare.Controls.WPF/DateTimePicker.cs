// Stand-in for the maker's LidarWare.Controls.WPF.DateTimePicker (not published): a text box on
// which the user enters a date and time, such as 2026-12-10 08:30:00.
using System;
using System.Globalization;
using System.Windows.Controls;

namespace LidarWare.Controls.WPF
{
    public class DateTimePicker : TextBox
    {
        /// <summary>
        /// 输入的日期时间，输入无效时为 null
        /// </summary>
        public DateTime? SelectedDateTime
        {
            get
            {
                DateTime dt;
                if (DateTime.TryParse(Text, CultureInfo.CurrentCulture, DateTimeStyles.None, out dt))
                    return dt;
                return null;
            }
        }
    }
}
