using System;
using System.Collections.Generic;

namespace SignPDF
{
    /// <summary>
    /// 放置记录：一枚落下的签章。A placed seal.
    /// </summary>
    /// <param name="Page">落点页 target page.</param>
    /// <param name="Slot">几号签章 which seal number.</param>
    /// <param name="Copy">复印件序号 copy index.</param>
    /// <param name="X">水平中心 center X.</param>
    /// <param name="Y">垂直中心 center Y.</param>
    /// <param name="W">图像宽度 image width.</param>
    /// <param name="H">图像高度 image height.</param>
    /// <param name="Scale">比例 scale.</param>
    /// <param name="Angle">旋转角 rotation angle.</param>
    /// <param name="Fits">落点处有足够空间 enough room at the spot.</param>
    /// <param name="Dark">落点处偏暗 dark at the spot.</param>
    /// <param name="Pending">待人工调整 waiting for adjustment.</param>
    /// <param name="Added">追加的额外章 an extra seal.</param>
    /// <param name="Date">此页日期（空为未知） date for this page (empty for unknown).</param>
    /// <param name="Risk">风险等级 risk level.</param>
    /// <param name="Moved">位置被人调整过 position adjusted by the user.</param>
    public sealed record ProjectPlace(
        int Page, int Slot, int Copy, float X, float Y, float W, float H, float Scale, float Angle,
        bool Fits, bool Dark, bool Pending, bool Added, string Date,
        PlaceRisk Risk = PlaceRisk.None, bool Moved = false);

    /// <summary>
    /// 项目里的一枚日期 A date in the project.
    /// </summary>
    /// <param name="Date">日期 date.</param>
    /// <param name="Raw">原始文本，如 2026年6月15日 raw text.</param>
    /// <param name="X">水平中心 center X.</param>
    /// <param name="Y">垂直中心 center Y.</param>
    /// <param name="W">宽度 width.</param>
    /// <param name="H">高度 height.</param>
    /// <param name="Index">位置序号 index.</param>
    public sealed record ProjectDate(DateTime Date, string Raw, float X, float Y, float W, float H, int Index);

    /// <summary>
    /// 项目里未解决的问题 An issue in the project.
    /// </summary>
    /// <param name="Page">页面 page.</param>
    /// <param name="Slot">槽位 slot.</param>
    /// <param name="Kind">问题种类 issue kind.</param>
    /// <param name="Dates">相关日期 related dates.</param>
    /// <param name="Resolved">是否已处理 whether resolved.</param>
    public sealed record ProjectIssue(int Page, int Slot, IssueKind Kind, List<ProjectDate> Dates, bool Resolved);

    /// <summary>
    /// 项目里的一个签章条目 A seal entry in the project.
    /// </summary>
    /// <param name="Index">编号 number.</param>
    /// <param name="Name">名称 name.</param>
    /// <param name="Date">日期 date.</param>
    /// <param name="File">文件路径 file path.</param>
    public sealed record ProjectSlot(int Index, string Name, string Date, string File);
}
