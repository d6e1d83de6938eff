namespace Windows.Win32.Foundation;

/// <summary>A rectangle by its edges (windef.h); right and bottom are exclusive.</summary>
internal partial struct RECT
{
    internal int left;
    internal int top;
    internal int right;
    internal int bottom;

    internal RECT(int left, int top, int right, int bottom)
    {
        this.left = left;
        this.top = top;
        this.right = right;
        this.bottom = bottom;
    }

    internal RECT(global::System.Drawing.Rectangle value)
        : this(value.Left, value.Top, value.Right, value.Bottom)
    {
    }
}
