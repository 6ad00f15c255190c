using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using RenmeDor.UniversalData.Adapter;
using UIControls;

namespace RenmeDor.UniversalData
{
    /// <summary>
    /// Builds the package's time table in its staging database: a row for each day that a date
    /// column with a time dimension holds, with its year, quarter, month and day (month and day
    /// names in the caller's language); the package takes the table when it has none.
    /// </summary>
    public class TimeTableBuilder
    {
        public static string TableName = "__TimeTable";

        /// <summary>The texts of the month and day names (their English names are the keys).</summary>
        public LanguageProcessor2 Language;

        private readonly DataPackageDefV2 _package;
        private readonly FactView _factView;

        /// <summary>The site language (Languages id) the table is built for.</summary>
        public readonly int LanguageId;

        public TimeTableBuilder(DataPackageDefV2 package, FactView factView, int language)
        {
            _package = package;
            _factView = factView;
            LanguageId = language;
        }

        public void Build()
        {
            SortedSet<DateTime> days = new SortedSet<DateTime>();
            using (SqlConnection cn = _package.GetConnection())
            {
                cn.Open();
                Dictionary<GenericEntity, string> aliases = new Dictionary<GenericEntity, string>();
                string from = _factView.FromClause(aliases);
                foreach (EntityColumn c in _factView.Columns.Where(c => !c.MarkedForDelete && c.ContainsTimes))
                {
                    using (SqlDataReader r = new SqlCommand("SELECT DISTINCT " + _factView.ColumnSql(c, aliases, false) + " FROM " + from, cn).ExecuteReader())
                    {
                        while (r.Read())
                        {
                            if (!r.IsDBNull(0))
                            {
                                days.Add(r.GetDateTime(0).Date);
                            }
                        }
                    }
                }
                DataTable table = new DataTable(TableName);
                table.Columns.Add("Date", typeof(DateTime));
                table.Columns.Add("Year", typeof(int));
                table.Columns.Add("Quarter", typeof(int));
                table.Columns.Add("Month", typeof(int));
                table.Columns.Add("MonthName", typeof(string));
                table.Columns.Add("Day", typeof(int));
                table.Columns.Add("DayName", typeof(string));
                foreach (DateTime d in days)
                {
                    table.Rows.Add(d, d.Year, (d.Month - 1) / 3 + 1, d.Month, Text(CultureInfo.InvariantCulture.DateTimeFormat.GetMonthName(d.Month)), d.Day, Text(d.DayOfWeek.ToString()));
                }
                using (IDataReader rows = table.CreateDataReader())
                {
                    DataPackageDefV2.StageTable(cn, TableName, rows);
                }
                DbEntity entity = _package.FindEntityByName(TableName);
                if (entity == null)
                {
                    AdapterGroup group = _package.Adapters.Find(g => g.Entities.Contains(_package.PrimaryEntity)) ?? _package.Adapters[0];
                    entity = new DbEntity { Name = TableName, QualifiedName = TableName, Adapter = group.Adapter, Package = _package };
                    group.Entities.Add(entity);
                }
                entity.Columns = table.Columns.Cast<DataColumn>().Select(c => new EntityColumn(c.ColumnName, c.DataType) { Entity = entity }).ToList();
                entity.RowCount = days.Count;
            }
        }

        private string Text(string english)
        {
            return Language == null ? english : Language.GetResource(english);
        }
    }
}
