// Replacement for the maker's OTH.Common.CommonHis: the hospital's insurance code (system parameter mabvbh).
namespace OTH.Common
{
    public static class CommonHis
    {
        public static string Mabvbh
        {
            get { return LibraryApp.ClsThamSo.GetThamSo("mabvbh"); }
        }
    }
}
