/*
 * Fixed display strings; cloud-server run-info descriptions begin with strCloudServer.
 */
namespace VALMEDOR.ResStrings
{
    /// <summary>the program's resource strings</summary>
    public static class CommonStr
    {
        public static string strCloudServer
        {
            get { return "Cloud Server"; }
        }
    }
}
