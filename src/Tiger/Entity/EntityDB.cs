using System.Configuration;

namespace Tiger.Entity
{
    /// <summary>
    /// Configuration access of the company library.
    /// </summary>
    public static class EntityDB
    {
        /// <summary>
        /// The connectionStrings entry of that name.
        /// </summary>
        public static string GetConnString(string name)
        {
            return ConfigurationManager.ConnectionStrings[name].ConnectionString;
        }
    }
}
