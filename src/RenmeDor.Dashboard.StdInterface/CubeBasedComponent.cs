using System;
using System.Collections;
using System.Collections.Generic;
using RenmeDor.Adapter.StdInterface;

namespace RenmeDor.Dashboard.StdInterface
{
    /// <summary>
    /// A component that reads a cube.
    /// </summary>
    [Serializable]
    public class CubeBasedComponent : DashboardComponent
    {
        [NonSerialized] private List<IMdxDimension> filters;
        public int DataSourceId;
        public string CatalogName = string.Empty;
        public string CubeName = string.Empty;

        public List<IMdxDimension> Filters
        {
            get { return filters ?? (filters = new List<IMdxDimension>()); }
            set { filters = value; }
        }

        public override ArrayList GetSources()
        {
            ArrayList sources = new ArrayList();
            if (DataSourceId != 0 || CatalogName != string.Empty || CubeName != string.Empty)
            {
                sources.Add(new ComponentDataSource(DataSourceId, CatalogName, CubeName));
            }
            return sources;
        }

        /// <summary>
        /// Replaces the cube source when it equals oldSource (an empty oldSource matches any); the
        /// parts that newSource leaves unspecified (id 0 or -1, empty names) are kept.
        /// </summary>
        public override void SetSources(ComponentDataSource oldSource, ComponentDataSource newSource)
        {
            if (!oldSource.IsEmpty && !oldSource.Equals(new ComponentDataSource(DataSourceId, CatalogName, CubeName)))
            {
                return;
            }
            if (newSource.DataSourceId != 0 && newSource.DataSourceId != -1)
            {
                DataSourceId = newSource.DataSourceId;
            }
            if (!string.IsNullOrEmpty(newSource.CatalogName))
            {
                CatalogName = newSource.CatalogName;
            }
            if (!string.IsNullOrEmpty(newSource.DataObjectName))
            {
                CubeName = newSource.DataObjectName;
            }
        }

        /// <summary>
        /// The schema of the part's cube; null when the part has no cube yet.
        /// </summary>
        public CubeSchema LoadCubeSchema()
        {
            if (CubeName == string.Empty)
            {
                return null;
            }
            using (SharedConnection sc = new SharedConnection(DataSourceId, CatalogName))
            {
                sc.Connection.Open();
                return new CubeSchema(sc.Connection, CatalogName, CubeName);
            }
        }

        /// <summary>
        /// Whether the part completes its query (with what a request left out) after a request.
        /// </summary>
        public bool NeedCompletion = true;

        /// <summary>
        /// A new, closed connection to the part's cube server on its catalog.
        /// </summary>
        public System.Data.IDbConnection GetConnection()
        {
            return new SharedConnection(DataSourceId, CatalogName).Connection;
        }

        /// <summary>
        /// Points a part that has no cube yet at the cube { data source id, catalog, cube }; true
        /// when the part reads that cube.
        /// </summary>
        public bool UpdateCubeData(string[] cubeData)
        {
            int id = int.Parse(cubeData[0]);
            if (CubeName == string.Empty)
            {
                DataSourceId = id;
                CatalogName = cubeData[1];
                CubeName = cubeData[2];
            }
            return DataSourceId == id && CatalogName == cubeData[1] && CubeName == cubeData[2];
        }

        /// <summary>
        /// The query dimension of the part of that name ("Measures", "Product.Category" or
        /// "[Product].[Category]"), or null.
        /// </summary>
        public virtual IMdxDimension FindDimension(string name)
        {
            return null;
        }

        /// <summary>
        /// A new query dimension, placed nowhere, of the hierarchy of the part's cube of that name
        /// ("Product.Category"); null when the cube has none.
        /// </summary>
        public IMdxDimension CreateDimension(string name)
        {
            CubeSchema schema = LoadCubeSchema();
            Dimension d = schema == null ? null : schema.GetDimension(name);
            return d == null ? null : new MdxDimension(d);
        }
    }
}
