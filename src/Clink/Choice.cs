namespace Clink
{
    /// <summary>One entry of a picker: a display label, the value it stands for, and whether it is a section header or disabled.</summary>
    internal sealed record Choice(string Label, object Value, bool Header = false, bool Disabled = false)
    {
        /// <summary>
        /// Pickers display an item by its ToString, so this shows the label instead of the record's
        /// generated text.
        /// </summary>
        public override string ToString() => Label;
    }
}
