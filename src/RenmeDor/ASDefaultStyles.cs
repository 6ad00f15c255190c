/*
 * Abstract user control exposing a selected default style set, the style list and its parent
 * styles control.
 */
using System.Collections;

namespace RenmeDor
{
    public abstract class ASDefaultStyles : BaseUserControl
    {
        public abstract DefaultStyleSet SelectedStyle { get;}
        public abstract ASStyles ParentControl { get; set;}
        public abstract ArrayList StyleList { get; }
    }
}
