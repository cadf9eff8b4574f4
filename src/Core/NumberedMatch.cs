/*
 * Pulls a number out of an ITextParam's description with the param's own regex and a named group.
 * It keeps that number as a start bound, the param's index as the end bound, and a display name.
 * An empty description marks the match invalid. A description the regex misses stays valid with no
 * bounds and its own text as the name, while a hit takes the title as the name. ToStartString and
 * ToEndString join the name, a separator resource and the bound, or a placeholder resource when
 * the bound is null.
 */
using System;
using System.Text.RegularExpressions;
using App.Text;

namespace Core
{
    internal class NumberedMatch
    {
        private System.Text.RegularExpressions.Match _match;
        private string _name;

        protected System.Text.RegularExpressions.Match GetMatch() {
            return _match;
        }

        private void SetMatch(System.Text.RegularExpressions.Match value) {
            _match = value;
        }

        public string GetName() {
            return _name;
        }

        protected void SetName(string value) {
            _name = value;
        }


        private bool _isValid = true;
        internal bool IsValid() {
            return _isValid;
        }

        private void SetValid(bool value) {
            _isValid = value;
        }

        private System.Nullable<int> _valueStart;

        internal System.Nullable<int> GetValueStart() {
            return _valueStart;
        }

        private void SetValueStart(System.Nullable<int> value) {
            _valueStart = value;
        }

        private System.Nullable<int> _valueEnd;

        internal System.Nullable<int> GetValueEnd() {
            return _valueEnd;
        }

        private void SetValueEnd(System.Nullable<int> value) {
            _valueEnd = value;
        }

        internal bool HasSameBounds() {
            // Under nullable equality two null bounds count as the same, so an unmatched
            // description reports same bounds.
            return this.GetValueStart() == this.GetValueEnd();
        }

        internal string ToStartString() {
            return this.GetName() + StringResources.GetString53() + (this.GetValueStart().HasValue ? this.GetValueStart().Value.ToString() : StringResources.GetString56());
        }

        internal string ToEndString() {
            return this.GetName() + StringResources.GetString53() + (this.GetValueEnd().HasValue ? this.GetValueEnd().Value.ToString() : StringResources.GetString56());
        }

        protected NumberedMatch(ITextParam id)
        {
            if (String.IsNullOrEmpty(id.Description()))
            {
                this.SetName(id.Description());
                this.SetValid(false);
                return;
            }

            this.SetMatch(id.Matcher().Match(id.Description()));
            if (!this.GetMatch().Success)
            {
                this.SetName(id.Description());
                return;
            }

            // int.Parse throws if the captured text is not an integer that fits Int32.
            var number = int.Parse(this.GetMatch().Groups[StringResources.GetString57()].Value);
            if (!id.Index().HasValue)
            {
                // A captured 7 fills an empty index with 7. An index already set, say 9, is kept,
                // so start is 7 and end is 9.
                id.SetIndex(number);
            }

            this.SetName(id.Title());
            this.SetValueStart(number);
            this.SetValueEnd(id.Index().Value);
        }

        public override string ToString()
        {
            return this.ToEndString();
        }

        internal static NumberedMatch Create(ITextParam id)
        {
            return new NumberedMatch(id);
        }
    }
}
