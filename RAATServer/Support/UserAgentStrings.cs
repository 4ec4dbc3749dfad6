/*
 * Builds a user-agent text from the product name, a slash and the entry assembly's version.
 */
namespace Eldelin.Support
{
    static class UserAgentStrings
    {
        public static string RoonInternal
        {
            get { return Debug.Product + "/" + Debug.Version; }
        }
    }
}
