/*
 * Product facts that CustomResourceManager puts in place of #APPNAME#, #COPYRIGHT# and #HOMEURI#.
 */
namespace MelsaRa.StartupManager.WinApp.Properties
{
    public static class ProductVersion
    {
        public const string ProductName = Globals.ApplicationName;
        public const string Copyright = "Copyright \u00a9 MelsaRa";
    }

    public static class ProductURI
    {
        public const string HomeURI = "https://www.melsara.com";
    }
}
