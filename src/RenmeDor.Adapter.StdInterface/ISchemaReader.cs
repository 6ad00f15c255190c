using System.Collections.Generic;
using System.Data;

namespace RenmeDor.Adapter.StdInterface
{
    /// <summary>
    /// Reads the databases, cubes and cube schema of a data source. The queries that take a
    /// connection open it when it is closed and leave it open; given null they use their own.
    /// </summary>
    public interface ISchemaReader
    {
        ConnectionInfo CreateConnectionInfo(string server, string catalog, bool customAssertion);

        ConnectionInfo CreateConnectionInfo(string server, string catalog, string token, bool customAssertion);

        ConnectionInfo CreateConnectionInfo(string server, string catalog, string userId, string password, bool customAssertion);

        /// <summary>
        /// The database names of the server.
        /// </summary>
        string[] QueryDatabases(IDbConnection cn, ConnectionInfo ci);

        /// <summary>
        /// The cubes of ci's catalog, each { caption, name }.
        /// </summary>
        string[][] QueryCubes(IDbConnection cn, ConnectionInfo ci);

        /// <summary>
        /// The children of a schema node of the cube. memberName: "perspectives", "measures",
        /// "cubeprops", "dimensions", "hierarchies", "levels", "memprops" or "member"; path:
        /// Dimension/{dim}/Levels/[{level}], Dimension/{dim}/Members/[{member}] or
        /// Dimension/{dim}/Levels/{level}/Members/. limit caps the members listed (null: all).
        /// </summary>
        SchemaMemberCollection QueryChildren(IDbConnection cn, ConnectionInfo ci, string cube, SchemaMemberType memberType, string memberName, string path, int? limit = null);

        /// <summary>
        /// As the overload with a connection, on a connection of its own.
        /// </summary>
        SchemaMemberCollection QueryChildren(ConnectionInfo ci, string cube, SchemaMemberType memberType, string memberName, string path);

        /// <summary>
        /// The top nodes of the schema tree; the option "dp" tells a data-package site.
        /// </summary>
        SchemaMemberCollection QueryMembers(KeyValuePair<string, bool> option);
    }
}
