// Replacement for the maker's OTH.XControl.XCheckCombobox: the list a report filter was ticked with.
// Only the ticked values are kept (no window): OTH.XForms.HosFees.callForm turns them into SQL filters.
using System.Collections.Generic;

namespace OTH.XControl
{
    public class XCheckCombobox
    {
        /// <summary>Values of the ticked items (machine names for the zone list, madt codes for the patient-category list).</summary>
        public List<string> CheckedValues { get; } = new List<string>();
    }
}
