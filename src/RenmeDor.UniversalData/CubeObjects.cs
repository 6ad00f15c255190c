using System;
using System.Collections.Generic;
using RenmeDor.UniversalData.Adapter;

namespace RenmeDor.UniversalData
{
    /// <summary>
    /// The kinds of objects of a package's cube, as the designer's folder tree numbers them; Column
    /// and Lookup take the numbers of EntityColumnType (an attribute and a measure column).
    /// </summary>
    public enum ASObjectType
    {
        Column = EntityColumnType.Attribute,
        Lookup = EntityColumnType.Measure,
        CalculatedMeasure,
        Hierarchy
    }

    /// <summary>
    /// The Analysis Services type of the cube's dimensions.
    /// </summary>
    public enum ASDimensionType
    {
        Regular,
        Time,
        Geography,
        Organization,
        Accounts,
        Customers,
        Products
    }

    /// <summary>
    /// A measure of the cube computed by an MDX expression.
    /// </summary>
    [Serializable]
    public class CalculatedMeasure
    {
        public string Name = string.Empty;
        public string Expression = string.Empty;
        public bool DefaultFormats = true;
        public string FormatString = string.Empty;
        public string DisplayFolder = string.Empty;
    }

    /// <summary>
    /// A calculated measure made from a formula of the formula library (its Id) on the given
    /// arguments (a measure, a time column …).
    /// </summary>
    [Serializable]
    public class AdvancedCalculatedMeasure : CalculatedMeasure
    {
        public string FormulaId = string.Empty;
        public List<string> Arguments = new List<string>();
    }

    /// <summary>
    /// A user hierarchy of the cube: its levels are columns of the fact view, top first; a geography
    /// hierarchy's places are kept in a folder of its own (AddressProcessor).
    /// </summary>
    [Serializable]
    public class HierarchySetting
    {
        public string Name = string.Empty;
        public string DisplayFolder = string.Empty;
        public bool IsGeography;
        public List<EntityColumn> LevelColumns = new List<EntityColumn>();
    }

    /// <summary>
    /// The rows of a tabular table that a role reads: those RowFilter (DAX) keeps.
    /// </summary>
    [Serializable]
    public class TableDataPermission
    {
        public int RoleId;
        public string TableName;
        public string RowFilter;

        public bool IsEmpty()
        {
            return string.IsNullOrEmpty(RowFilter);
        }

        public void CopyFrom(TableDataPermission other)
        {
            RowFilter = other.RowFilter;
        }
    }

    /// <summary>
    /// The members of an attribute that a role reads (MDX sets allowed and denied) and its default member.
    /// </summary>
    [Serializable]
    public class AttributeDataPermission
    {
        public int RoleId;
        public string DimensionName;
        public string AttributeName;
        public string AllowedMemberSet;
        public string DeniedMemberSet;
        public string DefaultMember;

        public bool IsEmpty()
        {
            return string.IsNullOrEmpty(AllowedMemberSet) && string.IsNullOrEmpty(DeniedMemberSet) && string.IsNullOrEmpty(DefaultMember);
        }

        public void CopyFrom(AttributeDataPermission other)
        {
            AllowedMemberSet = other.AllowedMemberSet;
            DeniedMemberSet = other.DeniedMemberSet;
            DefaultMember = other.DefaultMember;
        }
    }
}

namespace RenmeDor.UniversalData.AnalysisServices
{
    /// <summary>
    /// A package's cube as the designer lists it: its dimensions, measures and calculated measures.
    /// </summary>
    public class SerialCube
    {
        public string Name;
        public List<SerialDimension> Dimensions = new List<SerialDimension>();
        public List<string> Measures = new List<string>();
        public List<string> CalculatedMeasures = new List<string>();
    }

    /// <summary>
    /// A dimension (a table in tabular mode) and its attributes (columns).
    /// </summary>
    public class SerialDimension
    {
        public string Name;
        public List<string> Attributes = new List<string>();
    }
}
