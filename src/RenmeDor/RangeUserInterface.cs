/*
 * Holds the drop-down lists and radio buttons that make up a range picker, plus an IsLoaded flag.
 * Controls returns them together so they can be handled in bulk.
 */
using System.Collections.Generic;

using System.Web.UI;
using System.Web.UI.WebControls;

public class RangeUserInterface
{
    /// <summary>
    /// Only stored and returned here; callers set and read it.
    /// </summary>
    private bool _isLoaded;
    
    public bool IsLoaded
    {
        get
        {
            return _isLoaded;
        }
        set
        {
            _isLoaded = value;
        }
    }

    public DropDownList PeriodBase
    {
        get;
        set;
    }

    public DropDownList FromMember
    {
        get;
        set;
    }

    public DropDownList ToMember
    {
        get;
        set;
    }

    public RadioButton FromFirst
    {
        get;
        set;
    }

    public RadioButton FromLast
    {
        get;
        set;
    }
        
    public RadioButton ToFirst
    {
        get;
        set;
    }

    public RadioButton ToLast
    {
        get;
        set;
    }

    public RadioButton FromLastCompleted
    {
        get;
        set;
    }

    public RadioButton FromLastIncomplete
    {
        get;
        set;
    }

    public RadioButton ToLastCompleted
    {
        get;
        set;
    }

    public RadioButton ToLastIncomplete
    {
        get;
        set;
    }

    public List<System.Web.UI.Control> Controls
    {
        get
        {
            // Builds a new list of all 11 controls on each access, in a fixed order. Properties
            // that were never set appear as null entries, and changing the returned list changes
            // nothing here.
            return new List<System.Web.UI.Control>
            {
                PeriodBase,
                FromMember,
                ToMember,
                FromFirst,
                FromLast,
                ToFirst,
                ToLast,
                FromLastCompleted,
                FromLastIncomplete,
                ToLastCompleted,
                ToLastIncomplete
            };
        }
    }
}
