/*
 * Bundles a question string with a callback taking a bool, through which the receiver returns its
 * answer.
 */
using System;
namespace IndoorPositioningSystem
{
    public struct YesNoQueryMessageParam
    {
        public Action<bool> OnYesNoQuery;
        public string Question;

        public YesNoQueryMessageParam(string question, Action<bool> onYesNoQuery)
        {
            Question = question;
            OnYesNoQuery = onYesNoQuery;
        }
    }
}
