/*
 * Declares the option sets shared across the app: export formats, signature placement and page
 * choices, item status, notice kinds, date handling, filter and rule kinds, colour modes, stamp
 * styles and conversion kinds.
 */
namespace SignPDF;

public enum ExportFormat { Word, Doc, Excel, ExcelXml, PowerPoint, Jpg, Jpeg2000, Png, Tiff, Text, Html, Rtf, Eps, Ps, Xml }

public enum HPosition { Right, Center, Left, Custom, TopRight, TopCenter, TopLeft }

public enum IssueKind { ChooseDate, NoDate, NoSpace }

public enum ItemStatus { Analyzing, Ready, NeedsCheck, Signed, Error }

/// <summary>
/// LAlign and ToPdfKind are internal, so only this assembly can use them; the other enums here are
/// public.
/// </summary>
internal enum LAlign { Left, Center, Right, Justify }

public enum NoticeKind { Info, Success, Warning, Error }

public enum PageMode { LastPage, AllPages, FirstPage, Custom }

public enum PlaceRisk { None, Covers, OnImage, Outside }

public enum RestDate { FromPage, StampDate, Fixed }

public enum RestFilter { All, Portrait, Landscape, Text, HasDate, NoDate, Pages }

public enum RuleKind { All, Text, Portrait, Landscape, Logo, HasDate, Pages }

public enum SignatureColorMode { Original, BlackWhite, Ink }

public enum StampStyle { Round, Square, Rectangle, Oval, Registry, Dater, CustomSignature }

internal enum ToPdfKind { None, Image, Text, Word, PowerPoint }
