/*
 * Works out which cube members a custom group stands for, and checks the group. ListMembers walks
 * the group's entries depth first. It follows entries that name other groups of its level and
 * looks cube members up in the MDSCHEMA_MEMBERS rowset. Validate and ReloadMembers build on it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.AnalysisServices.AdomdClient;

namespace RenmeDor.Adapter.StdInterface
{
    /// <summary>
    /// A custom group that stands for the cube members it lists and the members of the other
    /// groups of its level it names; its value is their values aggregated as Aggregation says.
    /// </summary>
    [Serializable]
    public class MemberGroupItem : IGroupItem, ICloneable
    {
        public GroupAggregation Aggregation;
        public List<SpecializedMember> Members = new List<SpecializedMember>();
        /// <summary>
        /// Only ReloadMembers sets this, so it goes stale when Members or the cube change.
        /// </summary>
        private ArrayList runtimeMembers = new ArrayList();

        public MemberGroupItem()
        {
            Name = string.Empty;
            Caption = string.Empty;
            Visible = true;
        }

        public int Id { get; set; }

        public string Name { get; set; }

        public string Caption { get; set; }

        public bool Visible { get; set; }

        public IGroupTable Owner { get; set; }

        public IMdxLevel Level { get; set; }

        public IList RuntimeMembers
        {
            get { return runtimeMembers; }
        }

        public void ValidateName(IDbConnection cn)
        {
            if (Name.Trim().Length == 0)
            {
                throw new Exception("A group needs a name");
            }
            // Restriction 4 is the hierarchy unique name, so a group "Bikes" fails when any member
            // of the level's hierarchy is captioned "BIKES". Without a level, only the blank check
            // runs.
            if (Level != null && MemberRows(cn, 4, Level.Dimension.FullName).Any(r => string.Equals((string)r["MEMBER_CAPTION"], Name, StringComparison.OrdinalIgnoreCase)))
            {
                throw new DuplicateNameException(string.Format("[{0}] is a member of the attribute", Name));
            }
        }

        public void Validate(IDbConnection cn)
        {
            if (ListMembers(cn).Count == 0)
            {
                throw new Exception(string.Format("[{0}] holds no member", Name));
            }
        }

        public void ReloadMembers(IDbConnection cn)
        {
            // Cleared first so that a reload replaces the old result rather than extending it;
            // captions are dropped and only unique names are kept.
            runtimeMembers.Clear();
            runtimeMembers.AddRange(ListMembers(cn).Select(m => m.Key).ToList());
        }

        public List<KeyValuePair<string, string>> ListMembers(IDbConnection cn)
        {
            List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();
            Collect(cn, list, new HashSet<MemberGroupItem>());
            return list;
        }

        private void Collect(IDbConnection cn, List<KeyValuePair<string, string>> list, HashSet<MemberGroupItem> seen)
        {
            // Add returns false for a group already visited in this listing, which stops cycles:
            // if A lists X and group B, and B lists X, Y and group A, the result is X, Y.
            if (!seen.Add(this))
            {
                return;
            }
            foreach (SpecializedMember m in Members)
            {
                if (m.MemberType == SpecializedMemberType.Group)
                {
                    // Group names match exactly and case-sensitively; an unknown group or a null
                    // level skips the entry silently.
                    MemberGroupItem group = Level == null ? null : Level.GroupItems.OfType<MemberGroupItem>().FirstOrDefault(g => g.Name == m.Name);
                    if (group != null)
                    {
                        group.Collect(cn, list, seen);
                    }
                }
                else if (!list.Any(x => x.Key == m.Name))
                {
                    // Index 8 restricts by member unique name; a name the catalog lacks is
                    // dropped, and each member keeps the first caption found for it.
                    DataRow row = MemberRows(cn, 8, m.Name).FirstOrDefault();
                    if (row != null)
                    {
                        list.Add(new KeyValuePair<string, string>(m.Name, (string)row["MEMBER_CAPTION"]));
                    }
                }
            }
        }

        /// <summary>
        /// The member rows of the catalog whose restriction column at that index holds the value.
        /// </summary>
        private static IEnumerable<DataRow> MemberRows(IDbConnection cn, int column, string value)
        {
            // The cast throws for any connection that is not an ADOMD.NET one; a closed connection
            // is opened and left open.
            AdomdConnection c = (AdomdConnection)cn;
            if (c.State != ConnectionState.Open)
            {
                c.Open();
            }
            object[] restrictions = new object[column + 1];
            restrictions[column] = value;
            return c.GetSchemaDataSet("MDSCHEMA_MEMBERS", restrictions).Tables[0].Rows.Cast<DataRow>();
        }

        /// <summary>
        /// A copy with its own member lists, on the same level.
        /// </summary>
        public object Clone()
        {
            // Members and runtimeMembers are rebuilt so that the copy's lists are its own, while
            // Level and Owner stay shared with the original.
            MemberGroupItem copy = (MemberGroupItem)MemberwiseClone();
            copy.Members = Members.Select(m => new SpecializedMember { MemberType = m.MemberType, Name = m.Name, Caption = m.Caption }).ToList();
            copy.runtimeMembers = new ArrayList(runtimeMembers);
            return copy;
        }
    }
}
