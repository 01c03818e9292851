// Stand-in for the licence interpreter of the application server. No licence file or key exists
// here, so every request for licence data is refused.
namespace ZenteVik
{
    public static class CLicenseInterpreter
    {
        public static int GetLicenseData<T>(ref T oLicenseData, string sLicenseFilePath, ref string rsErr)
        {
            rsErr = "No valid licence is available for this server (" + sLicenseFilePath + ").";
            return -1;
        }
    }
}
