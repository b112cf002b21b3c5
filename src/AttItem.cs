/*
 * Holds one item's text fields and size as plain public fields.
 */
using Microsoft.Win32;

namespace SollaVo
{
    /// <summary>
    /// Strings default to empty and Kind to "doc", so unset fields aren't null.
    /// </summary>
    internal class AttItem { public string Name = ""; public string Kind = "doc"; public string Text = ""; public string DataUrl = ""; public string ThumbPath = ""; public string FullPath = ""; public string Error = ""; public long Size; }
}
