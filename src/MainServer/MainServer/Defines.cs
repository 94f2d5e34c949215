/*
 * Declares the server's numeric command codes as an int-backed enumeration.
 */
namespace MainServer
{
    static class Defines
    {
        public enum eCommands : int
        {
            SETTINGS_CHANGE = 129,
            CHECK_LICENSE = 130
        };
    }
}
