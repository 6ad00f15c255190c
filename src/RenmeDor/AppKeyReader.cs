using System.Configuration;

namespace RenmeDor
{
    /// <summary>
    /// Reads the appSettings of web.config; a missing or invalid value gives the type's default.
    /// </summary>
    public static class AppKeyReader
    {
        public static string GetString(string key)
        {
            return ConfigurationManager.AppSettings[key];
        }

        public static bool GetBool(string key)
        {
            bool value;
            return bool.TryParse(GetString(key), out value) && value;
        }

        public static int GetInt(string key)
        {
            int value;
            return int.TryParse(GetString(key), out value) ? value : 0;
        }
    }
}
