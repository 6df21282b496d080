namespace SignPDF;

using System;
using System.Drawing;

// -------------------------------------------------------------
//  ELEMENTS — each annotation element declares the style controls
//  that apply to it as a capability set.
// -------------------------------------------------------------

[Flags]
public enum ElCaps
{ None = 0, Font = 1, Size = 2, Style = 4, Underline = 8, Color = 16, Padding = 32, Thickness = 64, Text = 63, Arc = Font | Size | Style | Color, Caption = Arc, Shape = Color | Thickness }


/// <summary>
/// Visual marks a change that is not an insertion, deletion or replacement.
/// </summary>
internal enum ChangeKind { Inserted, Deleted, Replaced, Visual }
