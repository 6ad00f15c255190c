/*
 * Holds one entry of an editing list: a selection flag, a string key and the analysis object it
 * stands for, all readable and settable.
 */
using System;
using RenmeDor.UniversalData;

public class UnidataItem {
    #region variables
    private bool _selected = false;
    private string _key = System.String.Empty;
    private AnalysisObject _object;
    #endregion

    #region constructor and destructor
    /// <summary>
    /// Stores the values as given; key and object can be null.
    /// </summary>
    public UnidataItem(bool selected, string key, AnalysisObject obj) {
        _selected = selected;
        _key = key;
        _object = obj;
    }
    #endregion

    #region properties
    public bool Selected {
        get {
            return _selected;
        }
        set {
            _selected = value;
        }
    }

    public string Key {
        get {
            return _key;
        }
        set {
            _key = value;
        }
    }

    public AnalysisObject Object {
        get {
            return _object;
        }
        set {
            _object = value;
        }
    }
    #endregion
}
