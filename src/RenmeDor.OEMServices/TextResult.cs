/*
 * Carries a text answer in the shared success-and-error state, so a failed call returns its
 * message instead of throwing.
 */
using System;

namespace RenmeDor.OEMServices
{
    /// <summary>
    /// A text answer, or the error that prevented it.
    /// </summary>
    public class TextResult : BaseState
    {
        public TextResult()
        {
        }

        public TextResult(Exception e)
            : base(e)
        {
        }

        public TextResult(string text)
        {
            Text = text;
        }

        /// <summary>
        /// Success is taken as given, and the error text goes to Message even when success is true.
        /// </summary>
        public TextResult(bool success, string text, string error)
            : base(success)
        {
            Text = text;
            Message = error;
        }

        public string Text { get; set; }
    }
}
