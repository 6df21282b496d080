using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace SignPDF
{
	internal sealed partial class Workspace : IDisposable
	{
		// The prepared rasters of a document are kept on disk, one file per
		// page. They are what the logo search reads and what makes a second
		// run of the same round fast.

		private static async Task<(byte[] Gray, int W, int H)?> PreparedAsync(string pdf, string dir, int pi)
		{
			string file = Path.Combine(dir, "p" + pi + ".gray");

			// Prepared once, reused: a document is searched again and again.

			try
			{
				if (File.Exists(file))
				{
					using FileStream s = File.OpenRead(file);
					using BinaryReader br = new(s);

					int width = br.ReadInt32(), height = br.ReadInt32();
					// The header holds only the size; the pixels after it are Brotli-compressed,
					// one byte per pixel, so the buffer is exactly width times height.
					byte[] gray = new byte[width * height];
					using BrotliStream bs = new(s, CompressionMode.Decompress);
					// ReadExactly throws on a short or truncated file, and the catch below then
					// re-renders the page instead of returning a half-filled raster.
					bs.ReadExactly(gray);

					return (gray, width, height);
				}
			}
			catch { }

			// Reached when there is no prepared file or it would not read. A render or prepare
			// failure yields null, and the page then counts as having no logo.
			try
			{
				using Bitmap bmp = await PdfRasterizer.RenderAsync(pdf, pi, 1100);

				(byte[] gray, int w, int h) = await Task.Run(() => LogoFinder.Prepare(bmp));

				// A failed write only costs the cache: the raster just prepared is still returned.
				try
				{
					Directory.CreateDirectory(dir);

					// Written to a side file and moved over the real one, so a reader running
					// alongside never opens a half-written raster.
					string tmp = file + ".tmp";
					using (FileStream s = File.Create(tmp))
					{
						// The writer is created with leaveOpen so that disposing it flushes the
						// two sizes but keeps the stream open for the compressed pixels that
						// follow.
						using (BinaryWriter bw = new(s, Encoding.UTF8, true))
						{
							bw.Write(w);
							bw.Write(h);
						}

						using BrotliStream bs = new(s, CompressionLevel.Fastest);
						bs.Write(gray);
					}

					File.Move(tmp, file, true);
				}
				catch { }

				return (gray, w, h);
			}
			catch { return null; }
		}

		private async Task<LogoFinder.Template?> TemplateAsync(string file)
		{
			// A null template is cached too, so a logo file that will not load is not tried again
			// for every search.
			if (_logoTemplates.TryGetValue(file, out LogoFinder.Template? known))
				return known;

			LogoFinder.Template? tpl = await Task.Run(() => LogoFinder.Load(file));

			_logoTemplates[file] = tpl;
			return tpl;
		}

		// Looks for a logo file in every page at once.

		public async Task<List<(int Page, RectangleF Box)>> FindImageAsync(PdfItem it, string file, List<int> pages)
		{
			LogoFinder.Template? tpl = await TemplateAsync(file);

			if (tpl == null)
				return [];

			string dir = IndexDir(it.Path);
			string pdf = it.Path;

			// Page sizes are read here on the calling thread, so the parallel workers never touch
			// it.Pages.
			Dictionary<int, SizeF> sizes = pages.ToDictionary(p => p, p => new SizeF(it.Pages[p].VisualWidth, it.Pages[p].VisualHeight));

			Dictionary<int, RectangleF?> known = [];
			foreach (int p in pages)
			{
				// Misses are cached as null as well as hits, so a page searched once without
				// result is not rasterized again.
				if (it.LogoHits.TryGetValue((p, file), out RectangleF? hit))
					known[p] = hit;
			}

			List<int> need = [.. pages.Where(p => !known.ContainsKey(p))];
			ConcurrentDictionary<int, RectangleF?> results = new();
			// Progress starts at the pages already answered, and StartWork is given the full page
			// count, so the bar reaches the total once every needed page is done.
			int done = known.Count;

			// A progress display is opened only when no other work already owns this document and
			// there are enough pages for the wait to show.
			bool mine = it.Work == null && need.Count > 20;

			if (mine)
				StartWork(it, L.T("Searching the document"), pages.Count);

			try
			{
				// At least two workers, even on a single core: page rendering awaits I/O as well
				// as using the CPU.
				Task loop = Parallel.ForEachAsync(need, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(2, Environment.ProcessorCount) },
					async (pi, _) =>
					{
						(byte[] Gray, int W, int H)? prep = await PreparedAsync(pdf, dir, pi);

						// Each worker writes its own page key, so the concurrent dictionary is
						// only needed for the adds themselves.
						results[pi] = prep is { } g ? LogoFinder.Find(g.Gray, g.W, g.H, sizes[pi], tpl) : null;

						Interlocked.Increment(ref done);
					});

				// Polls every 250 ms instead of reporting from each worker, so progress updates
				// come from this thread and stay few.
				while (!loop.IsCompleted)
				{
					await Task.WhenAny(loop, Task.Delay(250));

					if (mine)
						StepWork(it, Volatile.Read(ref done));
				}

				// Rethrows any exception from the loop; the loop above only waits for completion.
				await loop;
			}
			finally
			{
				if (mine)
					EndWork(it);
			}

			// Results are merged into the document only after all workers finish, so LogoHits is
			// never written from several threads.
			foreach ((int pi, RectangleF? hit) in results)
			{
				it.LogoHits[(pi, file)] = hit;
				known[pi] = hit;
			}

			// Only pages with a hit are returned, in page order, whatever order the workers
			// finished in.
			return [.. known.Where(k => k.Value.HasValue).OrderBy(k => k.Key).Select(k => (k.Key, k.Value!.Value))];
		}

		// Counts how many times a piece of text appears in every page, and
		// keeps a piece of the text it was found at as the context to show.

		public async Task<List<(int Page, int Count, string Preview)>> FindTextAsync(PdfItem it, string text, List<int> pages)
		{
			// The needle goes through the same plain and squash steps as the page text, so the
			// ordinal comparison below matches like with like.
			string needle = PageReader.Squash(PageReader.ToPlain(text).Trim());

			List<(int, int, string)> found = [];

			if (needle.Length == 0)
				return found;

			// Pages already digested are answered from there and cost nothing
			// here.

			List<int> pending = [.. pages.Where(p => !it.Facts.ContainsKey(p))];

			bool mine = it.Work == null && pending.Count > 20;

			if (mine)
				StartWork(it, L.T("Searching the document"), pending.Count);

			// A watcher, not one waiter per page.

			try
			{
				int done = 0;
				ConcurrentDictionary<int, PageFacts> read = new();

				Task loop = Parallel.ForEachAsync(pending, new ParallelOptions { MaxDegreeOfParallelism = PageReader.OcrParallel + 1 },
					async (pi, _) =>
					{
						// A page that would not read is simply left out of the
						// counts to come, the way every slip in here is.

						try
						{
							read[pi] = await PageReader.ReadAsync(it.Path, pi, it.Pages[pi]);
						}
						catch { }

						Interlocked.Increment(ref done);
					});

				while (!loop.IsCompleted)
				{
					await Task.WhenAny(loop, Task.Delay(250));

					if (mine)
						StepWork(it, Volatile.Read(ref done));
				}

				await loop;

				// Merge first, save once: one whole-file rewrite instead of
				// one per page read.

				foreach ((int pi, PageFacts facts) in read)
					it.Facts.TryAdd(pi, facts);

				// Not awaited: the save takes its own snapshot and lock, so the results are
				// returned without waiting for the disk.
				if (!read.IsEmpty)
					SaveTextIndexAsync(it);
			}
			finally
			{
				if (mine)
					EndWork(it);
			}

			foreach (int pi in pages)
			{
				// The Contains check on the page's facts decides whether the page counts at all;
				// the loop below only counts occurrences.
				if (!it.Facts.TryGetValue(pi, out PageFacts? facts) || !facts.Contains(text))
					continue;

				string plain = PageReader.Squash(facts.Plain);

				int times = 0;
				int at = plain.IndexOf(needle, StringComparison.Ordinal);

				while (at >= 0)
				{
					times++;
					// The search resumes after the end of each hit, so overlapping hits are not
					// counted; "aa" in "aaa" counts once.
					at = plain.IndexOf(needle, at + needle.Length, StringComparison.Ordinal);
				}

				// The original text around the first hit, so the punctuation
				// and the spacing of the document are what is shown.

				int plainAt = facts.Plain.IndexOf(needle.Split(' ')[0], StringComparison.Ordinal);

				string preview = "";

				if (plainAt >= 0)
				{
					// Indices found in Plain are used on Text, so the window is clamped to Text's
					// length. About 60 characters of context on each side.
					int from = Math.Max(0, plainAt - 60), to = Math.Min(facts.Text.Length, plainAt + needle.Length + 60);

					preview = Regex.Replace(facts.Text[from..to], @"\s+", " ").Trim();
				}

				// At least 1, since the page already passed Contains even when the squashed search
				// found nothing.
				found.Add((pi, Math.Max(1, times), preview));
			}

			return found;
		}

		// The words of one page, from whatever has already looked at it. The
		// second half says whether they came from OCR.

		public async Task<(string Text, bool FromOcr)> PageTextAsync(PdfItem it, int page)
		{
			PageFacts f = await FactsAsync(it, page);

			return (f.Text, f.FromOcr);
		}

		// The digested pages of this document, kept across runs. A passport is
		// not read twice every time someone searches it.

		private void LoadTextIndex(PdfItem it)
		{
			string file = Path.Combine(IndexDir(it.Path), "text.bin");

			try
			{
				if (!File.Exists(file))
					return;

				using FileStream fs = File.OpenRead(file);
				using BrotliStream bs = new(fs, CompressionMode.Decompress);
				using BinaryReader br = new(bs, Encoding.UTF8);

				// Layout: a page count, then per page its index, OCR flag, text, a box count and
				// four floats per box. It must stay in step with SaveTextIndexAsync.
				int count = br.ReadInt32();

				for (int i = 0; i < count; i++)
				{
					int pi = br.ReadInt32();
					bool fromOcr = br.ReadBoolean();
					string text = br.ReadString();

					int nb = br.ReadInt32();
					RectangleF[] boxes = new RectangleF[nb];

					for (int k = 0; k < nb; k++)
						boxes[k] = new RectangleF(br.ReadSingle(), br.ReadSingle(), br.ReadSingle(), br.ReadSingle());

					// The file is from an earlier run: what this run already
					// has is better and newer, and the page index may not be
					// the same document's any more.

					if (pi < 0 || pi >= it.Pages.Count || it.Facts.ContainsKey(pi))
						continue;

					// Plain and the dates are not stored on disk; they are rebuilt from the text
					// on every load.
					string plain = PageReader.ToPlain(text);

					it.Facts[pi] = new()
					{
						Text = text,
						Plain = plain,
						Boxes = boxes,
						FromOcr = fromOcr,
						Dates = DateFinder.Find(text, plain, boxes),
					};
				}

				// Used, for the month of pruning down there.

				Directory.SetLastWriteTimeUtc(Path.GetDirectoryName(file)!, DateTime.UtcNow);
			}
			catch { }
		}

		private async Task SaveTextIndexAsync(PdfItem it)
		{
			// Copied on the caller's thread: the digesting keeps writing to
			// the same dictionary while this is serialized.

			List<KeyValuePair<int, PageFacts>> snapshot = [.. it.Facts];
			string dir = IndexDir(it.Path);

			// Serialized: two saves at once would write the same file.

			await _textSave.WaitAsync();

			try
			{
				await Task.Run(() =>
				{
					Directory.CreateDirectory(dir);

					string file = Path.Combine(dir, "text.bin");
					string tmp = file + ".tmp";

					using (FileStream fs = File.Create(tmp))
					using (BrotliStream bs = new(fs, CompressionLevel.Fastest))
					using (BinaryWriter bw = new(bs, Encoding.UTF8))
					{
						bw.Write(snapshot.Count);

						foreach ((int pi, PageFacts facts) in snapshot)
						{
							bw.Write(pi);
							bw.Write(facts.FromOcr);
							bw.Write(facts.Text);

							bw.Write(facts.Boxes.Length);
							foreach (RectangleF r in facts.Boxes)
							{
								bw.Write(r.X);
								bw.Write(r.Y);
								bw.Write(r.Width);
								bw.Write(r.Height);
							}
						}
					}

					File.Move(tmp, file, true);
				});
			}
			catch { }
			finally
			{
				_textSave.Release();
			}
		}

		private async Task BuildSearchIndexAsync(PdfItem it)
		{
			// Months-old searched documents would otherwise fill the user's
			// profile forever. Every document of every batch gets searched, so
			// this is where the pruning can live, run once per session in the
			// background. A document that is searched again is newer again;
			// a dropped one is simply read again when it comes back.

			if (Interlocked.Exchange(ref _indexCleaned, 1) == 0)
				Task.Run(CleanOldIndexes);

			// Holds back the background indexing for a moment so it does not compete with the
			// document's first display.
			await Task.Delay(2000);

			string dir = IndexDir(it.Path);
			string pdf = it.Path;

			try
			{
				// The rasters first: they are what the logo search reads.

				for (int pi = 0; pi < it.Pages.Count; pi++)
				{
					// Stops as soon as the document is removed from the batch, so no work is spent
					// on it.
					if (!_items.Contains(it))
						return;

					if (!File.Exists(Path.Combine(dir, "p" + pi + ".gray")))
						await PreparedAsync(pdf, dir, pi);
				}

				// Then the text, page by page, saved once at the end when
				// anything new was read.

				int before = it.Facts.Count;

				for (int pi = 0; pi < it.Pages.Count; pi++)
				{
					if (!_items.Contains(it))
						return;

					if (!it.Facts.ContainsKey(pi))
					{
						try { await FactsAsync(it, pi); } catch { }
					}
				}

				// Also saved when nothing new was read but the file is missing, for example after
				// pruning, so the index is written again.
				if (it.Facts.Count != before || !File.Exists(Path.Combine(dir, "text.bin")))
					await SaveTextIndexAsync(it);
			}
			catch (Exception)
			{
			}
		}

		// Deletes every document's index folder this tool has not used for
		// thirty days. Best effort, and silent: there is nothing to report.

		private static void CleanOldIndexes()
		{
			try
			{
				if (!Directory.Exists(IndexRoot))
					return;

				foreach (DirectoryInfo d in new DirectoryInfo(IndexRoot).GetDirectories())
				{
					// Every use touches the folder (LoadTextIndex).

					if (d.LastWriteTimeUtc >= DateTime.UtcNow.AddDays(-30))
						continue;

					try { d.Delete(true); } catch { }
				}
			}
			catch { }
		}

		// The scope being edited: the batch's own list, then every batch
		// document, in order.

		private IEnumerable<PdfItem?> AllLists() => _items.Cast<PdfItem?>().Prepend(null);

		private void AfterSlotsChanged(PdfItem? it, bool rerun = true)
		{
			StampsOf(it).Rebuild();

			// The batch's settings live in the portable file.

			if (it == null)
				_s.Save();

			SlotsChanged?.Invoke();

			if (it == null)
				return;

			// Page sizes are what auto-detection is about; when only a
			// signature or dates changed, there is nothing to rescan.

			if (rerun && it.AutoSlots.Count > 0)
				AnalyzeAsync(it);
			else
				Touch(it);
		}

		private void AfterListChanged(int recalc = -1)
		{
			_s.Save();

			Stamps.Rebuild();

			foreach (PdfItem b in _items)
			{
				b.Stamps?.Rebuild();

				if (recalc >= 0 && b.AutoSlots.Contains(recalc))
					AnalyzeAsync(b);
				else
					Touch(b);
			}

			SlotsChanged?.Invoke();
		}

		// The batch's settings live in the portable file.

		private void Remember(PdfItem? it)
		{
			if (it == null)
				QueueSave();
		}

		// Remaps every slot index recorded in a document's auto set through a
		// mapping of the slot list's old indices to the new ones (null: gone).

		private static void RemapAuto(PdfItem? it, Func<int, int?> map)
		{
			if (it == null)
				return;

			// The mapped indices are built first and the set is refilled afterwards, because the
			// mapping may move one index onto another that is still in the set.
			List<int> kept = [.. it.AutoSlots.Select(map).Where(k => k.HasValue).Select(k => k!.Value)];

			it.AutoSlots.Clear();

			foreach (int k in kept)
				it.AutoSlots.Add(k);
		}

		private static bool Valid(List<StampSlot> l, int k) => k >= 0 && k < l.Count;

		public string? SetAuto(PdfItem it, int k, bool on)
		{
			if (!Valid(it.Slots, k))
				return null;

			// Says why a stamp cannot be used, and stays switched off.

			if (on && WhyCannotUse(it, k) is { } why)
				return why;

			// Only an actual change in the set notifies and reanalyzes; switching on an index that
			// is already on does nothing more.
			if ((on ? it.AutoSlots.Add(k) : it.AutoSlots.Remove(k)) == false)
				return null;

			SlotsChanged?.Invoke();
			AnalyzeAsync(it);

			return null;
		}

		public void SetSlotDate(PdfItem it, int k, string? date)
		{
			List<StampSlot> l = SlotsOf(it);

			if (!Valid(l, k) || l[k].Date == date)
				return;

			// A date typed over is the row deciding for itself from then on.
			// Placements that followed the row's date keep the one they
			// showed (FreezeDates).

			FreezeDates(it, k);

			l[k].Date = date;
			l[k].DateTouched = true;

			StampsOf(it).Rebuild();

			SlotsChanged?.Invoke();
			Remember(it);

			if (it != null)
				Touch(it);
		}

		public void FreezeDates(PdfItem? it, int k)
		{
			if (it == null || !Valid(it.Slots, k))
				return;

			string? shown = it.Slots[k].Date;

			// Every placement, in the document and in its own undo/redo
			// entries: undo restores the entry's record, so one frozen past
			// entry would bring the old assignment back.

			foreach (Dictionary<int, List<Placement>> rec in new[] { it.Places }
				.Concat(it.UndoSteps.Concat(it.RedoSteps).Select(s => s.State.Places)))
			{
				foreach (List<Placement> list in rec.Values)
					for (int i = 0; i < list.Count; i++)
					{
						// Only placements that still follow the row's date, those with a null
						// Date, are given the date they showed; set dates are kept.
						if (list[i].Slot != k || list[i].Date != null)
							continue;

						Placement p = list[i];

						p.Date = shown;
						list[i] = p;
					}
			}
		}

		public void Rename(int k, string name)
		{
			if (!Valid(_s.Slots, k))
				return;

			// Every batch document has its own list.

			foreach (PdfItem? b in AllLists())
				if (Valid(SlotsOf(b), k))
					SlotsOf(b)[k].Name = name.Trim();

			AfterListChanged();
		}

		public void Duplicate(int k)
		{
			if (!Valid(_s.Slots, k))
				return;

			string baseName = SlotName(null, k);

			string copyOf = Guid.NewGuid().ToString("N");

			// Each list gets its own copy, right after the original.

			foreach (PdfItem? b in AllLists())
			{
				List<StampSlot> l = SlotsOf(b);

				if (!Valid(l, k))
					continue;

				// The copy starts switched off.

				StampSlot copy = l[k].Copy();

				copy.Id = copyOf;
				copy.Name = baseName + " (copie)";
				copy.Enabled = false;

				l.Insert(k + 1, copy);

				RemapAuto(b, i => i > k ? i + 1 : i);

				if (b != null)
					RenumberDoc(b, i => i > k ? i + 1 : i);
			}

			AfterListChanged();

			Say(L.T("\"{0}\" duplicated.", baseName), NoticeKind.Success);
		}

		public void MoveSlotTo(int k, int to)
		{
			int n = _s.Slots.Count;

			if (k < 0 || k >= n || to < 0 || to >= n || k == to)
				return;

			List<int> old = Enumerable.Range(0, n).ToList();
			old.RemoveAt(k);
			old.Insert(to, k);

			// The inverse of the reorder: old[i] is the old index now at position i, and map sends
			// an old index to its new one. Moving 0 to 2 in three slots gives old = [1,2,0] and
			// map = [2,0,1].
			int[] map = new int[n];
			for (int i = 0; i < n; i++)
				map[old[i]] = i;

			// Indices outside the list, such as -1 for a detached mark, pass through unchanged.
			int Map(int s) => s < 0 || s >= n ? s : map[s];

			// Every list of the same length is reordered the same way, and
			// the document's recorded indices follow.

			foreach (PdfItem? b in AllLists())
			{
				List<StampSlot> l = SlotsOf(b);

				// A list whose length differs from the batch's cannot be mapped the same way and
				// is left as it is.
				if (l.Count != n)
					continue;

				List<StampSlot> reordered = old.Select(i => l[i]).ToList();

				l.Clear();
				l.AddRange(reordered);

				RemapAuto(b, i => Map(i));

				if (b != null)
					RenumberDoc(b, Map);
			}

			AfterListChanged();
		}

		// Keeps a document's indices consistent with its list after a reorder
		// or delete: placements and accepted-as-is marks by the old→new map,
		// the page findings together with their reasons.

		private static void RenumberDoc(PdfItem it, Func<int, int> m)
		{
			RemapPlaces(it.Places, m);
			RemapExisting(it.Existing, m);

			it.Issues = it.Issues.Select(i => Remap(i, m)).ToList();

			// The saved local views carry indices of the list they were
			// captured for.

			foreach (HistoryStep h in it.UndoSteps.Concat(it.RedoSteps))
			{
				RemapPlaces(h.State.Places, m);
				RemapExisting(h.State.Existing, m);

				for (int i = 0; i < h.State.Issues.Count; i++)
					h.State.Issues[i] = Remap(h.State.Issues[i], m);
			}
		}

		private static void RemapPlaces(Dictionary<int, List<Placement>> places, Func<int, int> m)
		{
			foreach (List<Placement> list in places.Values)
				for (int i = 0; i < list.Count; i++)
				{
					Placement p = list[i];

					p.Slot = m(list[i].Slot);
					list[i] = p;
				}
		}

		private static void RemapExisting(Dictionary<int, List<ExistingMark>> marks, Func<int, int> m)
		{
			foreach (List<ExistingMark> list in marks.Values)
				for (int i = 0; i < list.Count; i++)
				{
					ExistingMark e = list[i];

					e.Slot = m(list[i].Slot);
					list[i] = e;
				}
		}

		private static PageIssue Remap(PageIssue i, Func<int, int> m) =>
			new() { Page = i.Page, Slot = m(i.Slot), Kind = i.Kind, Dates = i.Dates, Resolved = i.Resolved };

		public void RemoveSlot(int k, bool quiet = false)
		{
			// At least one slot always remains.
			if (_s.Slots.Count <= 1 || !Valid(_s.Slots, k))
				return;

			string name = SlotName(null, k);

			// Their own copy in every list.

			foreach (PdfItem? b in AllLists())
			{
				List<StampSlot> l = SlotsOf(b);

				if (!Valid(l, k))
					continue;

				l.RemoveAt(k);

				RemapAuto(b, i => i == k ? null : (i > k ? i - 1 : i));

				if (b == null)
					continue;

				// Placements and results of the deleted slot; the rows above
				// shift down by one.

				foreach (Dictionary<int, List<Placement>> rec in new[] { b.Places }
					.Concat(b.UndoSteps.Concat(b.RedoSteps).Select(s => s.State.Places)))
				{
					foreach (List<Placement> list in rec.Values)
						list.RemoveAll(p => p.Slot == k);

					// Any page left empty goes, in past states too.

					foreach (int p in rec.Where(kv => kv.Value.Count == 0).Select(kv => kv.Key).ToList())
						rec.Remove(p);
				}

				b.Issues.RemoveAll(i => i.Slot == k);
				foreach (HistoryStep h in b.UndoSteps.Concat(b.RedoSteps))
					h.State.Issues.RemoveAll(i => i.Slot == k);

				foreach (List<ExistingMark> list in b.Existing.Values)
					for (int i = 0; i < list.Count; i++)
						if (list[i].Slot == k)
						{
							ExistingMark em = list[i];
							// A mark for a deleted slot is kept but detached, -1, instead of being
							// removed; RenumberDoc then leaves -1 as it is.
							em.Slot = -1;
							list[i] = em;
						}

				// Runs after removal, so only indices above k are left to shift down; marks of k
				// in past states are detached as the current ones are.
				RenumberDoc(b, i => i > k ? i - 1 : i == k ? -1 : i);
				RefreshStatus(b);
			}

			AfterListChanged();

			if (!quiet)
				Say(L.T("\"{0}\" deleted.", name), NoticeKind.Info);
		}
	}
}
