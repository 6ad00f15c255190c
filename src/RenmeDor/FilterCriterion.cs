/*
 * Keeps filter criteria for tree nodes in a Hashtable held in session state, keyed by each node's
 * Tag. A null node stands for a dummy root entry. Set builds a criterion through the filter tree
 * the first time and later updates it in place; Remove drops one entry and Release drops the whole
 * table. Every member needs HttpContext.Current with a session.
 */
using System.Collections.Generic;

using System.Collections;
using System.Web;

using RenmeDor.Adapter.StdInterface;

using RenmeDor.UIFramework.FilterInterface;
using UIControls.WebTree;

public class FilterCriterion
{
    private static readonly string _sessionKey = "_CriteriaList";
    private static readonly string _dummyRootKey = "dummyRoot";

    public static Hashtable List
    {
        get
        {
            // The table is created and stored on first use, even after it was set to null, so
            // callers get a usable table.
            Hashtable list = (Hashtable)HttpContext.Current.Session[_sessionKey];
            if (list == null)
            {
                list = new Hashtable();

                HttpContext.Current.Session[_sessionKey] = list;
            }

            return list;
        }

        set
        {
            HttpContext.Current.Session[_sessionKey] = value;
        }
    }

    public static IMdxFilterNodeCriterion DummyRoot
    {
        get
        {
            return (IMdxFilterNodeCriterion)List[_dummyRootKey];
        }
        set
        {
            List[_dummyRootKey] = value;
        }
    }

    /// <summary>
    /// A null node maps to the dummy root entry. An unknown Tag gives null, because a Hashtable
    /// lookup of a missing key returns null.
    /// </summary>
    public static IMdxFilterNodeCriterion Get(Node n)
    {
        if (n == null)
        {
            return (IMdxFilterNodeCriterion)List[_dummyRootKey];
        }

        return (IMdxFilterNodeCriterion)List[n.Tag];
    }

    public static void Set(Node n, IMdxFilterTree filterTree, int criteria, string first, string second)
    {
        IMdxFilterNodeCriterion criterion = Get(n);
        if (criterion == null)
        {
            // The int is cast to NodeCriterion without a range check.
            criterion = filterTree.CreateNodeCriterion((NodeCriterion)criteria, first, second);
            // Uses the same null-to-dummy-root key choice as Get, so a later Get finds this entry.
            List[n == null ? _dummyRootKey : n.Tag] = criterion;
        }
        else
        {
            // An existing criterion is changed in place, so every holder of that object sees the
            // new values.
            criterion.Criterion = (NodeCriterion)criteria;
            criterion.First = first;
            criterion.Second = second;
        }
    }

    public static void Remove(Node n)
    {
        if (n == null)
        {
            List.Remove(_dummyRootKey);
            return;
        }

        List.Remove(n.Tag);
    }

    public static void Release()
    {
        HttpContext.Current.Session.Remove(_sessionKey);
    }
}
