// Replacement for the maker's PreMonth.PreMonth: the accounting month before a given one.
using System;

namespace PreMonth
{
    public class PreMonth
    {
        /// <summary>Previous month as two digits, e.g. "12" before "01".</summary>
        public string Thang { get; private set; }
        /// <summary>Year of the previous month, e.g. "2023" before 01/2024.</summary>
        public string Nam { get; private set; }

        /// <summary>Month alone: the year is taken as the current year.</summary>
        public PreMonth(string thang) : this(DateTime.Today.Year.ToString(), thang)
        {
        }

        public PreMonth(string nam, string thang)
        {
            DateTime first = new DateTime(Convert.ToInt32(nam), Convert.ToInt32(thang), 1).AddMonths(-1);
            Thang = first.Month.ToString().PadLeft(2, '0');
            Nam = first.Year.ToString();
        }
    }
}
