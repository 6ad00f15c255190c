/*
 * Gives editor controls a list of UnidataItem objects kept in session under CollectionKey, so the
 * list lasts across postbacks, and state in view state for the last selected index and a dirty
 * flag. Subclasses can override CollectionKey to keep their own list apart.
 */
using System;
using System.Collections.Generic;
using RenmeDor.Common;
using RenmeDor.Dashboard.StdInterface;
using RenmeDor.Dashboard.UI;
using RenmeDor.DataLayer;
using System.Web.UI;
using System.Data.OleDb;
using RenmeDor.UniversalData;
using System.Web;
using RenmeDor.UniversalData.Adapter;


public class UnidataCollectionEditor : UnidataControl {
    #region variables

    /// <summary>
    /// Controls that share this key in one session share the same list.
    /// </summary>
    protected virtual string CollectionKey {
        get {
            return "___editingItems";
        }
    }

    #endregion

    #region properties

    protected int PreviousIndex {
        get {
            // Returns -1 until a value has been stored.
            object _tmp = this.ViewState["PreviousIndex"];
            if(_tmp != null)
                return (int)_tmp;
            else
                return -1;
        }
        set {
            this.ViewState["PreviousIndex"] = value;
        }
    }

    protected List<UnidataItem> EditingCollection {
        get {
            // Created and stored on first read, so this never returns null.
            List<UnidataItem> _tmp = (List<UnidataItem>)Session[this.CollectionKey];
            if(_tmp == null) {
                _tmp = new List<UnidataItem>();
                Session[this.CollectionKey] = _tmp;
            }
            return _tmp;
        }
    }

    public bool ServerDirty {
        get {
            object obj = ViewState["ServerDirty"];
            if(obj == null)
                return false;
            return ((bool)(obj));
        }
        set {
            ViewState["ServerDirty"] = value;
        }
    }

    #endregion

    #region private methods

    /// <summary>
    /// Returns the first item with an equal key, or null when none matches.
    /// </summary>
    protected UnidataItem FindItemByKey(string key) {
        foreach(UnidataItem item in EditingCollection) {
            if(item.Key.Equals(key))
                return item;
        }
        return null;
    }

    #endregion
}
