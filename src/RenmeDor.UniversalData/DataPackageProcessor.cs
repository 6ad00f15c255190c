using System.Data.OleDb;
using System.Web;
using RenmeDor.DataLayer;

namespace RenmeDor.UniversalData
{
    /// <summary>
    /// Package processing as the application tracks it.
    /// </summary>
    public class DataPackageProcessor
    {
        /// <summary>
        /// The Application key of the ids (a List&lt;int&gt;) of the packages being processed.
        /// </summary>
        public const string ProcessingListKey = "__DataPackagesInProcess";

        private readonly HttpContext _context;

        public DataPackageProcessor(HttpContext context)
        {
            _context = context;
        }

        /// <summary>
        /// The name of a repository role.
        /// </summary>
        public string LookupRoleName(int roleId)
        {
            OleDbConnection cn = GlobalCache.Current.GetConnection();
            try
            {
                return Role.GetName(cn, roleId);
            }
            finally
            {
                Utility.CloseConnection(cn);
            }
        }
    }
}
