/*
 * GroupsDto bundles report and type lists of GroupDto with two pending counts and seals; GroupDto
 * allows null Index entries and Of.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace SignPDF.Host;

internal sealed record GroupsDto(
    List<GroupDto> Reports,
    List<GroupDto> Types,
    int Pending,
    int LayoutPending,
    List<int> Seals);

internal sealed record GroupDto(
    string Title,
    List<int> Pages,
    bool Report,
    List<int?> Index,
    int? Of);
