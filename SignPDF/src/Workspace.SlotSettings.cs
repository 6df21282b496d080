/*
 * Keeps the stamp list of each open tab and of the global settings, and lets the editor change one
 * stamp at a time. Every setter reads the tab's list through SlotsOf, rejects a bad index with
 * Valid, changes the stamp, and then reports the change. Layout changes go through
 * AfterSlotsChanged. Changes that only affect the date or the look call Remember and raise
 * SlotsChanged. Also handles date formatting and parsing in the configured format, progress
 * notices that are throttled while work runs, and a save to disk that is delayed so a burst of
 * edits writes once.
 */
using Microsoft.ML;
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows.Forms;

namespace SignPDF;

/// <summary>Открытые вкладки и перечень штампов.</summary>
internal sealed partial class Workspace : IDisposable
{
  private static readonly TimeSpan CloudDelay = TimeSpan.FromSeconds(3), CloudDelayLive = TimeSpan.FromMilliseconds(400);
  /// <summary>
  /// Serializes with camelCase property names.
  /// </summary>
  private static readonly JsonSerializerOptions CommentJson = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
  private static readonly string IndexRoot = Path.Combine(
    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SignPDF", "SearchIndex");
  private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
  private readonly Dictionary<string, Task<PdfItem?>> _cloudOpening = new();
  private readonly SemaphoreSlim _textSave = new(1, 1);
  private readonly List<PdfItem> _items = new();
  /// <summary>
  /// Keys are compared without regard to case.
  /// </summary>
  private readonly Dictionary<string, LogoFinder.Template> _logoTemplates = new(StringComparer.OrdinalIgnoreCase);
  /// <summary>
  /// Each call to QueueSave restarts this timer, so a burst of edits less than 800 ms apart ends in
  /// one save, 800 ms after the last edit.
  /// </summary>
  private readonly System.Windows.Forms.Timer _saveTimer = new() { Interval = 800 };

  /// <summary>
  /// The new stamp starts disabled and copies the first stamp's design and width, if there is one.
  /// Each new stamp sits 0.24 further left: k=0 gives 0.78, k=1 gives 0.54, k=2 gives 0.30, and k=3
  /// would give 0.06, which is raised to 0.1. Returns the count from before the add.
  /// </summary>
  public int AddSlot()
  {
    var k = _s.Slots.Count;
    var s = new StampSlot
    {
      Design = k > 0 ? _s.Slots[0].Copy().Design : new StampDesign(),
      Enabled = false,
      WidthMm = k > 0 ? _s.Slots[0].WidthMm : 40,
      CustomPosX = Math.Max(0.1f, 0.78f - 0.24f * k),
      CustomPosY = 0.88f,
      Date = Today(),
    };
    AddToAll(s);
    return k;
  }

  /// <summary>Один и тот же перечень штампов у всех вкладок; каждая получает свою копию штампа.</summary>
  private void AddToAll(StampSlot s)
  {
    // Each list gets its own Copy, so editing one tab's stamp leaves the others alone.
    foreach (var f in AllLists()) SlotsOf(f).Add(s.Copy());
    AfterListChanged(-1);
  }

  /// <summary>Правило и вывод даты на страницу.</summary>
  public void SetRule(PdfItem it, int k, PlacementRule rule, bool dateFromPage)
  {
    // A null tab selects the global settings list, so these setters also work when no tab is open.
    var a = SlotsOf(it);
    if (!Valid(a, k)) return;
    a[k].Rule = rule; a[k].DateFromPage = dateFromPage;
    AfterSlotsChanged(it, rerun: true);
    Say(L.T("Settings saved: {0}.", SlotName(it, k)), NoticeKind.Success);
  }

  /// <summary>Размещение.</summary>
  public void SetPlacement(PdfItem it, int k, HPosition position, int minScalePercent, bool alone, string dateFormat, bool showPageDates)
  {
    var a = SlotsOf(it);
    if (!Valid(a, k)) return;
    a[k].Position = position; a[k].MinScalePercent = minScalePercent;
    a[k].Alone = alone; a[k].DateFormat = dateFormat; a[k].ShowPageDates = showPageDates;
    AfterSlotsChanged(it, rerun: true);
  }

  /// <summary>Вывод последних дат.</summary>
  public void SetShowLastDates(PdfItem it, int k, bool on)
  {
    var a = SlotsOf(it);
    if (!Valid(a, k) || a[k].ShowLastDates == on) return;
    a[k].ShowLastDates = on;
    Remember(it);  // источник дат для штампа, не состояние раскладки: анализ не нужен
    SlotsChanged?.Invoke();  // блок даты придётся перерисовать по новому источнику
  }

  /// <summary>Пометка существующих отметок.</summary>
  public void SetMarkExisting(PdfItem it, int k, bool on, int argb)
  {
    var a = SlotsOf(it);
    if (!Valid(a, k)) return;
    a[k].MarkExisting = on;
    // An argb of 0 keeps the previous mark colour instead of storing 0.
    if (argb != 0) a[k].MarkColorArgb = argb;
    Remember(it);
    SlotsChanged?.Invoke();
  }

  public void SetShowPageDatesAuto(PdfItem it, int k, bool on)
  {
    var a = SlotsOf(it);
    if (!Valid(a, k) || a[k].ShowPageDatesAuto == on) return;
    a[k].ShowPageDatesAuto = on;
    Remember(it);
    SlotsChanged?.Invoke();
  }

  /// <summary>Масштаб штампа в процентах — пересчитывает размещения.</summary>
  public void SetScale(PdfItem it, int k, int percent)
  {
    var a = SlotsOf(it);
    if (!Valid(a, k)) return;
    // Out-of-range values are clamped, so 300 becomes 200 and 10 becomes 25. An unchanged value
    // returns early and skips the re-analysis.
    percent = Math.Clamp(percent, 25, 200);
    if (a[k].ScalePercent == percent) return;
    a[k].ScalePercent = percent;
    AfterSlotsChanged(it, rerun: true);
  }

  /// <summary>Фон штампа.</summary>
  public void SetBackground(PdfItem it, int k, int argb)
  {
    var a = SlotsOf(it);
    if (!Valid(a, k) || a[k].BackgroundArgb == argb) return;
    a[k].BackgroundArgb = argb;
    AfterSlotsChanged(it, rerun: false);
  }

  /// <summary>Копирует файл логотипа в папку программы под новым именем.</summary>
  public static string ImportLogo(string file)
  {
    var dir = Path.Combine(AppSettings.Dir, "logo");
    Directory.CreateDirectory(dir);
    // The "N" format gives 32 hex digits without dashes. The source file's extension is kept.
    var dest = Path.Combine(dir, $"{Guid.NewGuid():N}{Path.GetExtension(file)}");
    File.Copy(file, dest, true);
    return dest;
  }

  /// <summary>Дизайн штампа изменён: тот же штамп обновляется во всех перечнях, ширина берётся по новой картинке.</summary>
  public void DesignChanged(PdfItem it, int k)
  {
    var a = SlotsOf(it);
    if (!Valid(a, k)) return;
    foreach (var f in AllLists())
    {
      var o = SlotsOf(f);
      if (!Valid(o, k)) continue;
      // The edited tab already holds the new design. Other tabs copy only the design, inner text
      // and name from a fresh copy, so no two lists share objects, and their rule, position and
      // enabled state stay as they were.
      if (!ReferenceEquals(f, it))
      {
        var src = a[k].Copy();
        o[k].Design = src.Design;
        o[k].InnerText = src.InnerText;
        o[k].Name = src.Name;
      }
      var lib = StampsOf(f);
      lib.Rebuild();
      var img = lib.Get(k);
      // Width is recalculated for every list, the edited one included, from its rebuilt image. For
      // example, 480 px / 12 gives 40 mm.
      if (img != null) o[k].WidthMm = img.Width / 12f;
    }
    AfterListChanged(k);
  }

  /// <summary>
  /// Settings are saved at once, not queued. Tabs with automatic stamps are analysed again, and the
  /// rest only raise Changed.
  /// </summary>
  public void OptionsChanged()
  {
    Stamps.Rebuild();
    _s.Save();
    foreach (var f in _items)
    {
      f.Stamps?.Rebuild();
      if (f.AutoSlots.Count > 0) AnalyzeAsync(f);
      else Touch(f);
    }
    SlotsChanged?.Invoke();
  }

  public AppSettings Settings => _s;
  public StampLibrary Stamps { get; }

  /// <summary>Вкладка, которую показывают.</summary>
  public PdfItem? Current { get; set; }

  public IReadOnlyList<PdfItem> Items => _items;
  public event Action<PdfItem>? Changed;
  public event Action? SlotsChanged;
  public event Action<string, NoticeKind>? Notice;
  public event Action<bool>? BusyChanged;
  public bool Busy { get; private set; }

  public Workspace(AppSettings s)
  {
    _s = s;
    // дата штампа — сегодняшняя, если её не задавали вручную
    foreach (var x in _s.Slots) if (!x.DateTouched || string.IsNullOrWhiteSpace(x.Date)) x.Date = Today();
    _s.Date.Text = Today();
    _s.Pages = PageMode.AllPages;
    foreach (var x in _s.Slots) x.Enabled = false;  // штампы подбирают на вкладку: каждой — свои
    Stamps = new StampLibrary(_s, () => _s.Slots);
    Stamps.Rebuild();
    PruneCloudCache();
    // The tick stops the timer first, so one QueueSave gives exactly one save.
    _saveTimer.Tick += (_, _) => { _saveTimer.Stop(); _s.Save(); };
  }

  /// <summary>Открытая вкладка по идентификатору; не найдена — null.</summary>
  public PdfItem? Find(string? id) => id == null ? null : _items.FirstOrDefault(i => i.Id == id);

  private void Say(string text, NoticeKind kind = NoticeKind.Info) => Notice?.Invoke(text, kind);
  private void Touch(PdfItem it) => Changed?.Invoke(it);
  // A change to the desk as a whole (a document added or removed): no single item.
  private void Touch() => Changed?.Invoke(null!);
  private void StartWork(PdfItem it, string label, int total = 0)
  {
    it.Work = new WorkProgress { Label = label, Total = total };
    Touch(it);
  }

  /// <summary>Чаще четверти секунды не дёргать: на больших файлах перерисовка сама съедала поток.</summary>
  private void StepWork(PdfItem it, int done)
  {
    var w = it.Work;
    if (w == null) return;
    w.Done = done;
    // Done is always updated. Only the notice is skipped when less than 250 ms have passed since
    // the last one shown.
    if ((DateTime.UtcNow - w.Shown).TotalMilliseconds < 250) return;
    w.Shown = DateTime.UtcNow;
    Touch(it);
  }

  private void EndWork(PdfItem it)
  {
    it.Work = null;
    Touch(it);
  }

  private void SetBusy(bool busy)
  {
    Busy = busy;
    BusyChanged?.Invoke(busy);
  }

  public void QueueSave() { _saveTimer.Stop(); _saveTimer.Start(); }
  public void SaveNow() { _saveTimer.Stop(); _s.Save(); }

  /// <summary>
  /// A blank setting falls back to day.month.year.
  /// </summary>
  public string DateFormat => string.IsNullOrWhiteSpace(_s.DateFormat) ? "dd.MM.yyyy" : _s.DateFormat;

  public string Today() => FormatDate(DateTime.Today);

  public string FormatDate(DateTime d)
  {
    // A bad custom format pattern throws FormatException here, and the fixed pattern is used
    // instead.
    try { return d.ToString(DateFormat, Inv); }
    catch (FormatException) { return d.ToString("dd.MM.yyyy", Inv); }
  }

  /// <summary>
  /// The trimmed text must match the current format exactly. Null or text that does not match gives
  /// null.
  /// </summary>
  public DateTime? ParseDate(string? text) =>
    DateTime.TryParseExact((text ?? "").Trim(), DateFormat, Inv, DateTimeStyles.None, out var d) ? d : null;

  /// <summary>
  /// Turns a date in the display format into year-month-day form. FromIso goes the other way, and
  /// both give null on text that does not parse.
  /// </summary>
  public string? ToIso(string? date) => ParseDate(date)?.ToString("yyyy-MM-dd", Inv);

  public string? FromIso(string? iso) =>
    DateTime.TryParseExact(iso ?? "", "yyyy-MM-dd", Inv, DateTimeStyles.None, out var d) ? FormatDate(d) : null;

  /// <summary>
  /// Null selects the global settings list and library.
  /// </summary>
  public List<StampSlot> SlotsOf(PdfItem? it) => it?.Slots ?? _s.Slots;
  public StampLibrary StampsOf(PdfItem? it) => it?.Stamps ?? Stamps;

  /// <summary>
  /// Each stamp is deep-copied. The old library is disposed before it is replaced. The new library
  /// reads it.Slots through a closure, so a later reassignment of the list is seen.
  /// </summary>
  private void GiveSlots(PdfItem it, IEnumerable<StampSlot>? from = null)
  {
    it.Slots = (from ?? _s.Slots).Select(x => x.Copy()).ToList();
    it.Stamps?.Dispose();
    it.Stamps = new StampLibrary(_s, () => it.Slots);
    it.Stamps.Rebuild();
  }

  public string SlotName(PdfItem? it, int k)
  {
    var a = SlotsOf(it);
    // An out-of-range index gets a generic name. A blank name gets a 1-based number, so k=0 shows
    // as "Stamp 1".
    if (k < 0 || k >= a.Count) return L.T("Stamp");
    return string.IsNullOrWhiteSpace(a[k].Name) ? L.T("Stamp {0}", k + 1) : a[k].Name.Trim();
  }

  /// <summary>
  /// A stamp counts only if it is set to automatic, its library has an image for it, and
  /// SlotAllowed passes.
  /// </summary>
  private IEnumerable<int> EnabledSlots(PdfItem it) =>
    Enumerable.Range(0, it.Slots.Count).Where(k => it.AutoSlots.Contains(k) && StampsOf(it).Has(k) && SlotAllowed(it, k));

  private bool SlotAllowed(PdfItem it, int k)
  {
    var a = SlotsOf(it);
    // A style counts as allowed when WhyNotStyle gives no reason, or when the stamp is shared to
    // this tab from a cloud project.
    return k >= 0 && k < a.Count && (PlanLimits.WhyNotStyle(a[k].Design.Style) == null || Shared(it, k));
  }

  /// <summary>
  /// True only for a cloud document opened by a user who is not its owner, and only for stamp
  /// indexes listed in ProjectSlots.
  /// </summary>
  private static bool Shared(PdfItem? it, int k) =>
    it != null && it.CloudId != null && it.CloudRole != "owner" && it.ProjectSlots.Contains(k);

  public static string Friendly(Exception ex)
  {
    var m = ex.Message;
    // The words are matched without regard to case, so any message about a password or encryption
    // is replaced by one fixed text.
    if (m.Contains("password", StringComparison.OrdinalIgnoreCase) || m.Contains("encrypt", StringComparison.OrdinalIgnoreCase))
      return L.T("Password-protected PDF");
    // A missing file shows its own message. Other I/O errors get the "in use" prefix.
    if (ex is IOException && ex is not FileNotFoundException)
      return L.T("The file is being used by another program: ") + m;
    return m;
  }

  public void Dispose()
  {
    // Disposes the global library and each open tab's library, since every one was created by this
    // class.
    _saveTimer.Dispose();
    Stamps.Dispose();
    foreach (var f in _items) f.Stamps?.Dispose();
  }
}
