/*
 * Republishes CCGVersion's build text, branch and revision as compile-time constants.
 */
namespace BrisaTec.Ccg
{
    public static class Constants
    {
        public const string VersionString = CCGVersion.Text;
        public const string Branch = CCGVersion.Branch;
        public const int Revision = CCGVersion.Revision;
    }
}
