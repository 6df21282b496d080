/*
 * Declares two immutable positional records that hold slot and option values as plain data with no
 * behavior. Their List members can still be changed in place, and record equality compares those
 * lists by reference.
 */
using System.Collections.Generic;

namespace SignPDF.Host;

/// <summary>
/// Callers construct this record by position, so adding, removing or reordering a parameter changes
/// the constructor that every caller must match.
/// </summary>
internal sealed record SlotDto(
    int Index,
    string Name,
    bool Enabled,
    string Style,
    string StyleName,
    string Date,
    string DateIso,
    bool DateFromPage,
    RuleDto Rule,
    float WidthMm,
    float Aspect,
    string Summary,
    int PagesInCurrent,
    string Position,
    int MinScalePercent,
    bool Alone,
    string DateFormat,
    bool ShowPageDates,
    int Background,
    int Scale,
    bool ShowPageDatesAuto,
    bool MarkExisting,
    int MarkColor,
    bool ShowLastDates,
    List<string> LastDates);

/// <summary>
/// Position, MinScalePercent and DateFormat also appear in SlotDto, and nothing here keeps the two
/// copies in step.
/// </summary>
internal sealed record OptionsDto(
    string Position,
    int MinScalePercent,
    string Pages,
    string CustomPages,
    bool OneStampPerPage,
    string DateFormat,
    bool SameFolder,
    string OutputFolder,
    string Suffix,
    List<string> RecentFiles);
