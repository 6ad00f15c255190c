/*
 * Gives cube dialog pages helpers for MDX-style names and cube schema lookups. The schema helpers
 * fetch the schema again on every call through Component.Invoke("LoadCubeSchema"). When the schema
 * or the named item is missing, they return false, an empty string or an empty array instead of
 * throwing.
 */
using System;
using System.Collections.Generic;

using RenmeDor;
using RenmeDor.Adapter.StdInterface;

public class CubePage : RenmeDor.DialogPageV2
{
    /// <summary>
    /// Keeps only the last dot-separated part and removes its brackets, so "[Date].[Year]" becomes
    /// "[Year]" and then "Year". Null or empty input gives an empty string.
    /// </summary>
    protected string DequalifyName(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return string.Empty;
        }

        string[] names = name.Split('.');
        string n = names[names.Length - 1];

        return n.Replace("[", "").Replace("]", "");
    }

    /// <summary>
    /// Unlike DequalifyName, this has no null check, so a null argument throws.
    /// </summary>
    protected string RemoveBrackets(string s)
    {
        return s.Replace("[", "").Replace("]", "");
    }

    protected IMdxLevel FindMeasure(string name)
    {
        // Gets the dimension named "Measures" through InvokeMethod, then indexes its Levels by the
        // given measure name.
        return ((IMdxDimension)this.InvokeMethod("FindDimension", new object[] { "Measures" })).Levels[name];
    }

    protected bool IsAttribute(string name)
    {
        CubeSchema schema = (CubeSchema)this.Component.Invoke("LoadCubeSchema", null);
        if (schema != null)
        {
            Dimension d = schema.GetDimension(name);
            // True only when the schema knows the name as a dimension and that dimension is
            // flagged as an attribute.
            return d != null && d.IsAttribute;
        }

        return false;
    }

    /// <summary>
    /// Tries the name first as a dimension that has a hierarchy. If that fails, it tries the name
    /// as a hierarchy, and returns that hierarchy's key attribute.
    /// </summary>
    protected string GetKeyAttribute(string dimensionName)
    {
        CubeSchema schema = (CubeSchema)this.Component.Invoke("LoadCubeSchema", null);
        if (schema != null)
        {
            Dimension d = schema.GetDimension(dimensionName);
            if (d != null && d.Hierarchy != null)
            {
                return d.Hierarchy.KeyAttribute;
            }

            Hierarchy h = schema.GetHierarchy(dimensionName);
            if (h != null)
            {
                return h.KeyAttribute;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Collects (Name, Caption) pairs for the attribute members only, using the same
    /// dimension-then-hierarchy lookup as GetKeyAttribute.
    /// </summary>
    protected KeyValuePair<string, string>[] GetAttributes(string dimensionName)
    {
        List<KeyValuePair<string, string>> attributes = new List<KeyValuePair<string, string>>();
        CubeSchema schema = (CubeSchema)this.Component.Invoke("LoadCubeSchema", null);
        if (schema != null)
        {
            Dimension d = schema.GetDimension(dimensionName);
            if (d != null && d.Hierarchy != null)
            {
                foreach (Dimension attribute in d.Hierarchy.Dimensions)
                {
                    if (attribute.IsAttribute)
                    {
                        attributes.Add(new KeyValuePair<string, string>(attribute.Name, attribute.Caption));
                    }
                }
            }
            else
            {
                Hierarchy h = schema.GetHierarchy(dimensionName);
                if (h != null)
                {
                    foreach (Dimension attribute in h.Dimensions)
                    {
                        if (attribute.IsAttribute)
                        {
                            attributes.Add(new KeyValuePair<string, string>(attribute.Name, attribute.Caption));
                        }
                    }
                }
            }
        }

        return attributes.ToArray();
    }

    protected CubeSchema LoadCubeSchema()
    {
        return (CubeSchema)this.Component.Invoke("LoadCubeSchema", null);
    }
}
