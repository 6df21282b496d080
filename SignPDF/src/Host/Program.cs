/*
 * Registers the commands the web interface can call over the bridge and turns each one into work
 * on the workspace, account, cloud, scanning, export, conversion and update services, answering
 * with plain objects or DTOs for the bridge to serialise. The constructor stores the services and
 * then runs the Register methods, each of which binds a group of command names to handlers.
 * Handlers read their arguments through CallParams and resolve documents, pages and stamp slots
 * with Doc, Page and SlotIndex. User-facing failures are thrown as BridgeException. Long jobs
 * (comparison, export, compression, scanning, OCR downloads and scan saving) each keep one
 * cancellation source in a field and report progress back as bridge events. Files the app writes
 * are recorded so that only those can later be shown or opened, and state changes reach the
 * interface through the publisher's Schedule or Flush.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using SkiaSharp;
using SignPDF.Host;

namespace SignPDF.Host;

// Application services for the web interface: commands invoked by the interface and addressed
// to this process.
internal sealed class Api
{
    /// <summary>
    /// Ceiling in bytes for anything sent to the assistant as an attachment: a picked PDF, the PDF
    /// inside a project and a re-encoded JPEG are all checked against it. It is 3,500,000 bytes,
    /// the decimal 3.5 MB quoted in the error text.
    /// </summary>
    private const int MaxAttachBytes = 3_500_000;
    /// <summary>
    /// Longest side in pixels that an attached image keeps. AttachImage only scales down, so a
    /// 1000×800 picture keeps its size, while a 3136-pixel side is halved.
    /// </summary>
    private const int MaxImageSide = 1568;
    /// <summary>
    /// Cancellation source of the comparison now running, or null. Like _export, _optimize, _scan,
    /// _ocrDownload and _scanSave, it tracks at most one job. Starting another job cancels the
    /// previous one, and a run's finally block clears the field only while the field still holds
    /// that run's own source.
    /// </summary>
    private System.Threading.CancellationTokenSource? _compare;
    /// <summary>
    /// The services every handler works through, assigned once in the constructor before any
    /// command is registered.
    /// </summary>
    private readonly Bridge _bridge;
    private readonly Workspace _ws;
    private readonly Snapshot _snap;
    private readonly StatePublisher _pub;
    private readonly MainWindow _owner;
    private readonly AccessService _access;
    private readonly UpdateService _update;
    /// <summary>
    /// Installed font family names, filled by the first editor.fonts call. Being static, the list
    /// is kept for the life of the process and shared by every Api instance, so fonts installed
    /// afterwards are not listed.
    /// </summary>
    private static string[]? _fonts;
    /// <summary>
    /// Source of the running PdfExporter job; the files it writes are added to _exported when it
    /// finishes.
    /// </summary>
    private System.Threading.CancellationTokenSource? _export;
    private System.Threading.CancellationTokenSource? _optimize;
    /// <summary>
    /// Source of the running scanner session; scan.cancel cancels it, and scan.run catches the
    /// cancellation and answers null.
    /// </summary>
    private System.Threading.CancellationTokenSource? _scan;
    /// <summary>
    /// Source of the running download of OCR language data, cancelled by scan.ocrCancel or by a
    /// newer download.
    /// </summary>
    private System.Threading.CancellationTokenSource? _ocrDownload;
    /// <summary>
    /// Source of the running save of scanned pages to PDF. It is shared by scan.savePdf and
    /// scan.email through SaveScanPdfAsync, so starting one cancels a save still running for the
    /// other.
    /// </summary>
    private System.Threading.CancellationTokenSource? _scanSave;
    /// <summary>
    /// Set by WireScanEvents so that the Changed handler is attached to the shared scan session
    /// once, however many scan.state or scan.run calls arrive.
    /// </summary>
    private bool _scanWired;

    /// <summary>
    /// Win32 keybd_event, used only by assistant.dictate to synthesise key presses. A flags value
    /// of 0 presses a key and 2 (KEYEVENTF_KEYUP) releases it.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern void keybd_event(byte vk, byte scan, uint flags, nuint extra);

    /// <summary>
    /// Binds the access.* commands. Calls that reach the account service go through AccountCall, so
    /// an AccountException reaches the interface as a BridgeException with the same message, and
    /// the async ones answer null.
    /// </summary>
    private void RegisterAccount()
    {
        // Answers the AccessDto built by Access from the current session and the access service's
        // state, without a network call.
        _bridge.On("access.get", _ => Access(_access));
        _bridge.On("access.browser", async c =>
        {
            // signUp and add default to false and hint to null, so a call without parameters
            // passes false, false and null to SignInWithBrowserAsync.
            var register = CallParams.Bool(c, "signUp", false);
            var add = CallParams.Bool(c, "add", false);
            var email = CallParams.StrOr(c, "hint");
            // If the sign-in throws, AccountCall rethrows before BringForward is queued, so the
            // window is raised only after the browser sign-in has completed.
            await AccountCall(() => _access.SignInWithBrowserAsync(register, add, email));
            // Over the bridge, because of the thread, and after the answer.
            _owner.BeginInvoke(BringForward);
            return null;
        });
        _bridge.On("access.cancelBrowser", _ => _access.CancelBrowser());
        _bridge.On("access.recheck", async _ =>
        {
            await AccountCall(_access.RecheckAsync);
            return null;
        });
        _bridge.On("access.signOut", async c =>
        {
            // uid is read with StrOr and may be null; it is passed to SignOutAsync as it is.
            var uid = CallParams.StrOr(c, "uid");
            await AccountCall(() => _access.SignOutAsync(uid));
            return null;
        });
        _bridge.On("access.signOutAll", async _ =>
        {
            await AccountCall(_access.SignOutAllAsync);
            return null;
        });
        _bridge.On("access.forget", c =>
        {
            // Read with Str rather than StrOr, unlike access.signOut, so uid is required here;
            // Account.Forget runs synchronously on the bridge call.
            Account.Forget(CallParams.Str(c, "uid"));
            // Local, but still the thread rule: the observers are notified on the window's thread.
            _owner.BeginInvoke(() =>
            {
                _access.NotifyChanged();
            });
            return null;
        });
        _bridge.On("access.switch", async c =>
        {
            var uid = CallParams.Str(c, "uid");
            await AccountCall(() => _access.SwitchAccountAsync(uid));
            return null;
        });
        // A page of the site, opened from the app (say, the plans) — this goes
        // through the default browser.
        _bridge.On("access.openSite", c =>
        {
            // Path only.
            var path = CallParams.Str(c, "path");
            // Only a path is accepted, to be appended to CloudConfig.Website. It must begin with
            // '/' and contain no '//' anywhere, so '/plans' passes while 'plans', '//host' or
            // '/a//b' are refused before anything is opened.
            if (!path.StartsWith('/') || path.Contains("//"))
            {
                throw new BridgeException(L.T("Address not allowed."));
            }

            // Opened through Shell, which swallows its own failures, so the call answers normally
            // even when no browser starts.
            Shell(CloudConfig.Website + path);
        });
    }

    /// <summary>
    /// Restores a minimised window, then sets and clears TopMost so the window is lifted above
    /// other windows without staying on top, and finally activates it. Callers queue it with
    /// BeginInvoke so it runs on the window's thread.
    /// </summary>
    private void BringForward()
    {
        if (_owner.WindowState == FormWindowState.Minimized)
        {
            _owner.WindowState = FormWindowState.Normal;
        }

        _owner.TopMost = true;
        _owner.TopMost = false;
        _owner.Activate();
    }

    // The message of an AccountException is already readable.
    private static async Task AccountCall(Func<Task> action)
    {
        // Only AccountException is translated; any other exception from the action propagates
        // unchanged to the bridge.
        try
        {
            await action();
        }
        catch (AccountException ex)
        {
            throw new BridgeException(ex.Message);
        }
    }

    /// <summary>
    /// Builds the AccessDto the interface shows. Email, photo and name are filled only while
    /// Account.HasSession is true. Plan id, plan name and expiry need an active subscription as
    /// well, the expiry as a local yyyy-MM-dd string. Both account lists and the website address
    /// are sent either way.
    /// </summary>
    public static AccessDto Access(AccessService a)
    {
        var has = Account.HasSession;
        // Each AccessState named here maps to its camel-case text, and any other value is sent as
        // 'offline'.
        var state = a.State switch
        {
            AccessState.Checking => "checking",
            AccessState.Ready => "ready",
            AccessState.SignIn => "signIn",
            AccessState.NeedPlan => "needPlan",
            AccessState.CheckFailed => "checkFailed",
            AccessState.TeamFull => "teamFull",
            AccessState.UpdateRequired => "updateRequired",
            _ => "offline",
        };
        return new AccessDto(state, a.Message, a.Busy, has ? Account.Email : null,
            has && Account.SubscriptionActive ? Account.Plan : null,
            has && Account.SubscriptionActive ? Plans.Find(Account.Plan)?.Name : null,
            has && Account.SubscriptionActive ? Account.ExpiresUtc.ToLocalTime().ToString("yyyy-MM-dd") : null,
            CloudConfig.Website, a.Finishing,
            has ? Account.Photo : null,
            has ? Account.Name : null,
            Account.Accounts.Select(x => new AccountItemDto(x.Uid, x.Email, x.Name, x.Photo, x.Current)).ToArray(),
            Account.RememberedAccounts.Select(x => new AccountItemDto(x.Uid, x.Email, x.Name, x.Photo, false)).ToArray());
    }

    // The desktop assistant ──────────────────────────────────────────────────────────
    private void RegisterAssistant()
    {
        // Dictation into the field that has the focus — "Windows+H".
        _bridge.On("assistant.dictate", _ =>
        {
            // Windows key down, H down, H up, Windows key up. This is the order of a real press of
            // the shortcut, with Windows held while H goes down and up.
            keybd_event(0x5B, 0, 0, UIntPtr.Zero);
            keybd_event(0x48, 0, 0, UIntPtr.Zero);
            keybd_event(0x48, 0, 2, UIntPtr.Zero);
            keybd_event(0x5B, 0, 2, UIntPtr.Zero);
        });
        // A page of the document currently open, as an image the assistant can see, with the
        // stamps drawn on it.
        _bridge.On("assistant.viewPage", async c =>
        {
            var it = Doc(c);
            var page = Page(c, it);
            var geom = it.Pages[page];
            var lib = _ws.StampsOf(it);
            // The page's placements are copied into a new list, so the drawing below works on its
            // own list; a page without placements gives an empty one.
            var places = it.Places.TryGetValue(page, out var list) ? list.ToList() : new List<Placement>();
            // Copies of the stamp images, disposed below.
            var stamps = places.Select(p => (p, img: lib.Get(p.Slot, p.Date) is { } src ? new Bitmap(src) : null)).ToList();
            try
            {
                // RenderAsync is given 1000; k below maps page units to the pixel width of
                // whatever bitmap comes back, so the stamps line up with the render.
                using var bmp = await PdfRasterizer.RenderAsync(it.Path, page, 1000);
                // The render is drawn onto a fresh 24-bit bitmap cleared to white, so any
                // transparent parts come out white in the JPEG.
                using var composed = new Bitmap(bmp.Width, bmp.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                // Scale from page units to pixels, with the page width floored at 1 to avoid a
                // division by zero. For a page 500 units wide rendered 1000 pixels wide, k is 2,
                // so a stamp at X 100 and 50 wide becomes 100 pixels wide, centred at x 250.
                var k = bmp.Width / Math.Max(1f, geom.VisualWidth);
                using (var g = Graphics.FromImage(composed))
                {
                    g.Clear(Color.White);
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(bmp, 0, 0, bmp.Width, bmp.Height);
                    foreach (var (p, img) in stamps)
                    {
                        var w = p.Rect.Width * k; var h = p.Rect.Height * k;
                        var cx = p.Rect.X * k + w / 2; var cy = p.Rect.Y * k + h / 2;
                        // Each stamp is drawn about its own centre: the origin is moved there and
                        // rotated by the placement's angle, and the saved state is restored
                        // afterwards so the next stamp starts from the plain page.
                        var st = g.Save();
                        g.TranslateTransform(cx, cy);
                        g.RotateTransform(p.Angle);
                        // A stamp with no image, or one still pending review, is shown as a dashed
                        // outline of its box instead of being left out.
                        if (img is not null && !p.Pending)
                        {
                            g.DrawImage(img, -w / 2, -h / 2, w, h);
                        }
                        else
                        {
                            using var pen = new Pen(Color.FromArgb(160, 60, 200), 2f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
                            g.DrawRectangle(pen, -w / 2, -h / 2, w, h);
                        }

                        g.Restore(st);
                    }
                }

                using var ms = new MemoryStream();
                // JPEG encoder at quality 80. The reply carries the image as Base64, together with
                // its pixel size.
                var enc = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders().First(x => x.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
                using var ep = new System.Drawing.Imaging.EncoderParameters(1);
                    ep.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 80L);
                    composed.Save(ms, enc, ep);
                return new { image = Convert.ToBase64String(ms.ToArray()), width = composed.Width, height = composed.Height };
            }
            finally
            {
                // The bitmap copies are disposed whether rendering succeeded or threw.
                foreach (var (_, img) in stamps)
                {
                    img?.Dispose();
                }
            }
        });
        // Locating text, or a region of a page, in the open document.
        _bridge.On("assistant.findText", async c =>
        {
            var it = Doc(c);
            // pages is an optional text range that SearchPages turns into the pages to search.
            // Hits go back with 1-based page numbers, a count and a preview.
            var hits = await _ws.FindTextAsync(it, CallParams.Str(c, "text"), Workspace.SearchPages(it, CallParams.StrOr(c, "pages")));
            return hits.Select(h => new { page = h.Page + 1, count = h.Count, preview = h.Preview }).ToList();
        });
        _bridge.On("assistant.findImage", async c =>
        {
            var it = Doc(c);
            var img = CallParams.StrOr(c, "image");
            // A non-empty Base64 image wins. Otherwise the region of the page given in percentages
            // is cropped and used as the image. Either way the search reads a file that
            // SaveSearchImage wrote under the temp folder.
            var imageFile = img != null && img.Length > 0
                ? SaveSearchImage(Convert.FromBase64String(img))
                : await CropPageAsync(it, Page(c, it), CallParams.Float(c, "left"), CallParams.Float(c, "top"), CallParams.Float(c, "width"), CallParams.Float(c, "height"));
            var hits = await _ws.FindImageAsync(it, imageFile, Workspace.SearchPages(it, CallParams.StrOr(c, "pages")));
            // Each hit is reported by the centre of its box, as a percentage of the visible page
            // rounded to one decimal. A box at X 100 that is 100 wide, on a page 600 wide, has its
            // centre at 150, which gives 25.0.
            return hits.Select(h =>
            {
                var geom = it.Pages[h.Page];
                return new
                {
                    page = h.Page + 1,
                    left = MathF.Round(((h.Box.X + h.Box.Width / 2f) / geom.VisualWidth) * 1000f) / 10f,
                    top = MathF.Round(((h.Box.Y + h.Box.Height / 2f) / geom.VisualHeight) * 1000f) / 10f,
                };
            }).ToList();
        });
        // The text of a page of the document currently open, in its reading order, and whether
        // the page holds only a picture.
        _bridge.On("assistant.pageText", async c =>
        {
            var it = Doc(c);
            var (text, pictureOnly) = await _ws.PageTextAsync(it, Page(c, it));
            // Text longer than 12,000 characters is cut to its first 12,000 and marked with '
            // […]'. The pictureOnly flag is passed through unchanged.
            return new { text = text.Length > 12000 ? text[..12000] + " […]" : text, pictureOnly };
        });
        // Files for the assistant: Sign PDF projects, or images, PDFs and texts.
        _bridge.On("assistant.pickFiles", c =>
        {
            // signpdf switches the dialog between Sign PDF projects and ordinary files. At most
            // the first 10 chosen files are read.
            var signPdf = CallParams.Bool(c, "signpdf", false);
            using var ofd = new OpenFileDialog
            {
                Title = signPdf ? L.T("Attach Sign PDF file") : L.T("Add images and files"),
                Filter = signPdf ? L.T("Sign PDF Projects|*{0}", ProjectFile.Extension) : L.T("Images, PDF and text|*.png;*.jpg;*.jpeg;*.gif;*.webp;*.bmp;*.pdf;*.txt;*.md;*.csv|All files|*.*"),
                Multiselect = true,
            };
            // A cancelled dialog answers an empty list, not null.
            if (ofd.ShowDialog(_owner) != DialogResult.OK)
            {
                return new List<AssistantAttachmentDto>();
            }

            var list = new List<AssistantAttachmentDto>();
            // Any failure stops the whole pick and drops the attachments already read. A
            // BridgeException keeps its own message, and anything else is rewrapped with the
            // file's name.
            foreach (var path in ofd.FileNames.Take(10))
            {
                try
                {
                    if (signPdf)
                    {
                        // FromProject is an iterator, so the zip is opened and read while AddRange
                        // enumerates it. That happens inside this try, so its errors land in the
                        // catch blocks below.
                        list.AddRange(FromProject(path));
                    }
                    else
                    {
                        list.Add(FromFile(path));
                    }
                }
                catch (BridgeException)
                {
                    throw;
                }
                catch
                {
                    throw new BridgeException(L.T("{0} couldn't be read.", Path.GetFileName(path)));
                }
            }

            return list;
        });
    }

    // An image the search looks for, saved under a name taken from its content.
    private static string SaveSearchImage(byte[] bytes)
    {
        // Files are kept in SignPDF\assistant under the temp folder and named by the first 24 hex
        // characters (12 bytes) of the SHA-256 of their bytes. Sending the same image twice
        // therefore reuses one file, which is not written again.
        var dir = Path.Combine(Path.GetTempPath(), "SignPDF", "assistant");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes))[..24] + ".png");
        if (!File.Exists(path))
        {
            File.WriteAllBytes(path, bytes);
        }
        return path;
    }

    // A region of a page, given in percentages of the visible page, as an image to search for.
    private static async Task<string> CropPageAsync(PdfItem it, int page, float left, float top, float width, float height)
    {
        // A zero or negative size is refused before the page is rendered.
        if (width <= 0 || height <= 0)
        {
            throw new BridgeException(L.T("The area to search for is empty."));
        }

        // x and y are clamped inside the bitmap. w and h are clamped to at least 1 pixel and at
        // most what remains to the right and below. With left 50 and width 80 on a render 1000
        // pixels wide, x is 500 and w is cut from 800 to 500.
        using var bmp = await PdfRasterizer.RenderAsync(it.Path, page, 1600);
        var x = (int)Math.Clamp(left / 100f * bmp.Width, 0, bmp.Width - 1);
        var y = (int)Math.Clamp(top / 100f * bmp.Height, 0, bmp.Height - 1);
        var w = (int)Math.Clamp(width / 100f * bmp.Width, 1, bmp.Width - x);
        var h = (int)Math.Clamp(height / 100f * bmp.Height, 1, bmp.Height - y);
        // The crop is drawn on white and saved as PNG through SaveSearchImage, so repeated crops
        // of the same pixels share one file.
        using var crop = new Bitmap(w, h);
        using (var g = Graphics.FromImage(crop))
        {
            g.Clear(Color.White);
            g.DrawImage(bmp, new Rectangle(0, 0, w, h), new Rectangle(x, y, w, h), GraphicsUnit.Pixel);
        }

        using var ms = new MemoryStream();
        crop.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
        return SaveSearchImage(ms.ToArray());
    }

    // One file for the assistant: an image (scaled and re-encoded, so lossless scans of documents don't arrive
    // bloated), a PDF (bytes of its own, within limit) or text. Project excluded.
    private static AssistantAttachmentDto FromFile(string path)
    {
        // The extension is lower-cased, so 'SCAN.PNG' counts as an image. Text files are read
        // whole and cut to 200,000 characters, and the length reported is that of the kept text.
        // Any other extension is refused with a message naming the file.
        var name = Path.GetFileName(path);
        var ext = Path.GetExtension(path).ToLowerInvariant();
        switch (ext)
        {
            case ".png" or ".jpg" or ".gif" or ".bmp" or ".jpeg" or ".webp":
                return AttachImage(name, File.ReadAllBytes(path));
            case ".pdf":
                return AttachPdf(name, File.ReadAllBytes(path));
            case ".txt" or ".csv" or ".md":
                var text = File.ReadAllText(path);
                if (text.Length > 200_000)
                {
                    text = text[..200_000];
                }

                return new AssistantAttachmentDto("text", name, "text/plain", text, text.Length);
            default:
                throw new BridgeException(L.T("{0}: only images, PDF and text files can be attached.", name));
        }
    }

    // A project, turned into its content: a description of its stamps and the document inside it as a PDF.
    private static IEnumerable<AssistantAttachmentDto> FromProject(string path)
    {
        // Reads proiect.json from the project zip. A missing entry, or JSON that deserialises to
        // null, is reported as a damaged project.
        var name = Path.GetFileName(path);
        using var zip = ZipFile.OpenRead(path);
        var metaEntry = zip.GetEntry("proiect.json")
            ?? throw new BridgeException(L.T("The project is damaged."));
        string json;
        using (var s = new StreamReader(metaEntry.Open(), Encoding.UTF8))
        {
            json = s.ReadToEnd();
        }

        var meta = System.Text.Json.JsonSerializer.Deserialize<ProjectData>(json)
                   ?? throw new BridgeException(L.T("The project is damaged."));
        var sb = new StringBuilder();
        // The first attachment is a plain-text summary: file name and save time, the stamps with
        // their dates, and then, per page (1-based, in page order), each placement's stamp name,
        // position and size in whole points, with its own date or pending state when set.
        sb.AppendLine($"Sign PDF project \"{name}\" (document: {meta.FileName}, saved {meta.Saved:yyyy-MM-dd HH:mm}).");
        sb.AppendLine("Stamps used: " + string.Join(", ", meta.Slots.Select(s => $"{s.Name} (date {s.Date})")));
        // Where the stamps stand, as numbers (points).
        var names = meta.Slots.ToDictionary(s => s.Index, s => s.Name);
        foreach (var g in meta.Places.GroupBy(x => x.Page).OrderBy(g => g.Key))
        {
            sb.AppendLine($"Page {g.Key + 1}: " + string.Join("; ", g.Select(x =>
                $"{names.GetValueOrDefault(x.Slot, "stamp")} at x={x.X:0} y={x.Y:0} pt, {x.W:0}×{x.H:0} pt"
                + (x.Date != null ? $", date {x.Date}" : "")
                + (x.Pending ? ", waiting for review" : ""))));
        }

        // Unresolved issues are reduced to distinct 1-based page numbers, and the line is written
        // only when there is at least one.
        var problems = meta.Issues.Where(i => !i.Resolved)
            .Select(i => i.Page + 1).Distinct().ToList();
        if (problems.Count > 0)
        {
            sb.AppendLine("Pages waiting for review: " + string.Join(", ", problems));
        }

        if (meta.Comments is { Count: > 0 })
        {
            // Only how many there are.
            sb.AppendLine($"Comments: {meta.Comments.Count}.");
        }

        var context = sb.ToString();
        yield return new AssistantAttachmentDto("text", name, "text/plain", context, context.Length);
        // The document, as PDF — with the same size limit as PDF files.
        var entry = zip.GetEntry("document.pdf");
        // Unlike AttachPdf, this path never throws on size: an inner document over MaxAttachBytes,
        // or a missing document.pdf, is left out and the summary is attached alone.
        if (entry is { Length: <= MaxAttachBytes })
        {
            using var ms = new MemoryStream();
            using (var s = entry.Open())
            {
                s.CopyTo(ms);
            }

            // The PDF is named by the file name stored in the project, not by the project file's
            // name.
            yield return AttachPdf(meta.FileName, ms.ToArray());
        }
    }

    private static AssistantAttachmentDto AttachPdf(string name, byte[] bytes)
    {
        // The size is checked before the bytes are Base64-encoded. The result has kind 'document'
        // and reports the raw byte length.
        if (bytes.Length > MaxAttachBytes)
        {
            throw new BridgeException(L.T("{0} is too large to attach (3.5 MB maximum). Open it in Sign PDF and ask about it instead.", name));
        }

        return new AssistantAttachmentDto("document", name, "application/pdf", Convert.ToBase64String(bytes), bytes.Length);
    }

    private static AssistantAttachmentDto AttachImage(string name, byte[] bytes)
    {
        using var src = Image.FromStream(new MemoryStream(bytes));
        // The scale factor is capped at 1, so images are never enlarged. A 3000×2000 picture gives
        // 1568/3000 ≈ 0.5227 and becomes 1568×1045, and a side that rounds down to 0 on a very
        // thin image is raised to 1 pixel.
        var scale = Math.Min(1.0, (double)MaxImageSide / Math.Max(src.Width, src.Height));
        var w = Math.Max(1, (int)(src.Width * scale));
        var h = Math.Max(1, (int)(src.Height * scale));
        // Redrawn on a white canvas, so transparency becomes white, then saved as JPEG at quality
        // 85. The size limit is checked on the JPEG, not on the original file.
        using var canvas = new Bitmap(w, h);
        using (var g = Graphics.FromImage(canvas))
        {
            g.Clear(Color.White);
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.DrawImage(src, 0, 0, w, h);
        }

        using var ms = new MemoryStream();
        var enc = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders().First(x => x.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
        using var ep = new System.Drawing.Imaging.EncoderParameters(1);
        ep.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 85L);
        canvas.Save(ms, enc, ep);
        var jpg = ms.ToArray();
        if (jpg.Length > MaxAttachBytes)
        {
            throw new BridgeException(L.T("{0} is too large to attach.", name));
        }

        return new AssistantAttachmentDto("image", name, "image/jpeg", Convert.ToBase64String(jpg), jpg.Length);
    }

    // The shared cloud ──────────────────────────────────────────────────────────
    private sealed record BoolBox(bool Value);

    /// <summary>
    /// Binds the cloud.* commands, the assistant's calls to the service and docs.saveToCloud.
    /// Account errors become BridgeException with their own message, while cloud.list instead
    /// answers an empty list carrying the reason.
    /// </summary>
    private void RegisterCloud()
    {
        // Files of the account, with the documents already open from them. Without a connection,
        // an empty list with the reason.
        _bridge.On("cloud.list", async _ =>
        {
            // Maps each cloud id to the id of an open document made from it. When several open
            // documents share a cloud id, the first in Items wins.
            var open = _ws.Items.Where(i => i.CloudId != null).GroupBy(i => i.CloudId!)
                .ToDictionary(g => g.Key, g => g.First().Id);
            try
            {
                var (files, usage, team, shared) = await _ws.CloudListAsync();
                return new CloudListDto(
                    files.Select(f => new CloudFileDto(f.Id, f.Name, f.Size, f.UpdatedAt,
                        open.GetValueOrDefault(f.Id), f.ProjectId)).ToList(),
                    usage.Used, usage.Limit, null, team,
                    shared, open,
                    CloudStorage.CachedIds());
            }
            catch (Exception ex) when (ex is CloudException or AccountException)
            {
                // When offline or signed out, the answer has no files, zero usage and the message
                // in the error slot, but the open map is still filled.
                return new CloudListDto(new List<CloudFileDto>(), 0, 0, ex.Message, null, null, open, null);
            }
        });
        // One turn of the assistant, through the service.
        _bridge.On("assistant.turn", async c =>
        {
            // messages must be a JSON array and is forwarded as it stands. model defaults to
            // 'haiku', effort to 'medium' and webSearch to false.
            if (!c.Params.TryGetProperty("messages", out var messages) || messages.ValueKind != JsonValueKind.Array)
            {
                throw new BridgeException(L.T("The request isn't valid."));
            }

            var webSearch = CallParams.Bool(c, "webSearch", false);
            var model = CallParams.StrOr(c, "model") ?? "haiku";
            var effort = CallParams.StrOr(c, "effort") ?? "medium";
            try
            {
                var (resp, doc) = await Account.CallAsync(HttpMethod.Post, "/v1/assistant",
                    new { messages, webSearch, model, effort });
                using (resp)
                {
                    // A plan that has run out is an ordinary answer here: the page offers a plan.
                    if (resp.IsSuccessStatusCode || resp.StatusCode == HttpStatusCode.PaymentRequired)
                    {
                        return doc;
                    }
                    // For other failures, the service's 'error' code picks the message: 'no_plan'
                    // and 'bad_request' have their own. An unknown or missing code gives the
                    // sign-in message on 401 and a generic retry message otherwise.
                    throw new BridgeException((doc["error"]?.GetValue<string>() ?? "") switch
                    {
                        "no_plan" => L.T("The assistant is available with an active subscription."),
                        "bad_request" => L.T("The request isn't valid."),
                        _ => resp.StatusCode == HttpStatusCode.Unauthorized
                            ? L.T("Sign in to your account to use the assistant.")
                            : L.T("The assistant didn't respond. Try again."),
                    });
                }
            }
            catch (AccountException ex)
            {
                throw new BridgeException(ex.Message);
            }
        });
        // The assistant's use this month; null when it can't be read.
        _bridge.On("assistant.usage", async _ =>
        {
            try
            {
                // Any unsuccessful status, or an AccountException, answers null. The response is
                // disposed after its parsed body has been taken.
                var (resp, doc) = await Account.CallAsync(HttpMethod.Get, "/v1/assistant/usage");
                using (resp) return resp.IsSuccessStatusCode ? doc : null;
            }
            catch (AccountException)
            {
                return null;
            }
        });
        // Forwarding to the service, limited to the cloud and notification paths.
        _bridge.On("cloud.call", async c =>
        {
            var method = CallParams.Str(c, "method");
            var path = CallParams.Str(c, "path");
            // Only paths under /v1/cloud or /v1/notifications, made of letters, digits, '_', '-'
            // and '/', with at most one dotted ending (upload.pdf, never ".."), are forwarded.
            // Anything else is refused before any request.
            if (!CloudPath.IsMatch(path))
            {
                throw new BridgeException(L.T("Address not allowed."));
            }

            try
            {
                var body = CallParams.StrOr(c, "body");
                // Bodies over 2,000,000 characters, and every /v1/cloud/upload.* path, go as
                // multipart. The string values of 'params' become form fields, and each path in
                // c.Files is opened for reading. PUT gets a ten-minute ceiling; other methods pass
                // null.
                if (body is { Length: > 2_000_000 } || path.StartsWith("/v1/cloud/upload.", StringComparison.Ordinal))
                {
                    var fields = c.Params.TryGetProperty("params", out var p)
                        ? p.EnumerateObject().Select(kv => (kv.Name, kv.Value.GetString())) : [];
                    var ceil = method == "PUT" ? TimeSpan.FromMinutes(10) : (TimeSpan?)null;
                    var (r, doc) = await Account.CallMultipartAsync(method, path,
                        c.Files.Select(f => (f, File.OpenRead(f))), fields, ceil);
                    using (r) return doc;
                }
                // Everything else is a JSON call. The body text is parsed first, so malformed JSON
                // from the interface ends in the JsonException catch below.
                var (resp, root) = await Account.CallAsync(new HttpMethod(method), path,
                    body != null ? JsonDocument.Parse(body).RootElement : null);
                using (resp) return root;
            }
            catch (AccountException ex)
            {
                throw new BridgeException(ex.Message);
            }
            catch (JsonException)
            {
                throw new BridgeException(L.T("The cloud service is temporarily unavailable."));
            }
        });
        // Answers whatever SaveToCloudAsync returns; projectId is optional.
        _bridge.On("docs.saveToCloud", async c =>
            await _ws.SaveToCloudAsync(Doc(c), CallParams.StrOr(c, "projectId")));
        // A cloud document, opened in the app.
        _bridge.On("cloud.open", async c =>
        {
            // Answers the id of the opened document, or null when OpenFromCloudAsync gives no
            // item.
            return (await _ws.OpenFromCloudAsync(CallParams.Str(c, "id")))?.Id;
        });
        _bridge.On("cloud.rename", async c =>
            await _ws.CloudRenameAsync(CallParams.Str(c, "id"), CallParams.Str(c, "name")));
        _bridge.On("cloud.delete", async c => await _ws.CloudDeleteAsync(CallParams.Str(c, "id")));
        // The cache of downloaded cloud files: its size and how many days files stay.
        _bridge.On("cloud.cache", async _ =>
        {
            // The cache is measured on the thread pool; the number of days comes from the
            // settings.
            var (bytes, count) = await Task.Run(CloudStorage.CacheSize);
            return new CloudCacheDto(bytes, count, _ws.Settings.CloudCacheDays);
        });
        _bridge.On("cloud.cacheClear", async _ => await _ws.CloudCacheClearAsync());
        _bridge.On("cloud.cacheDays", c => _ws.SetCloudCacheDays(CallParams.Int(c, "days")));
        _bridge.On("cloud.pull", async c => await _ws.PullCloudAsync(Doc(c), false));
        _bridge.On("cloud.live", c => _ws.CloudLive = CallParams.Bool(c, "on"));
        _bridge.On("cloud.freeUp", async c => await _ws.CloudFreeUpAsync(CallParams.Str(c, "id")));
        // The downloaded file, selected in Explorer.
        _bridge.On("cloud.showOnPc", c =>
        {
            // Only a document already in the local cache can be shown. A failure to start Explorer
            // is ignored.
            var path = CloudStorage.CachedPdf(CallParams.Str(c, "id")) ?? throw new BridgeException(L.T("The document isn't downloaded on this computer."));
            try
            {
                Process.Start("explorer.exe", "/select,\"" + path + "\"");
            }
            catch
            {
            }
        });
    }

    /// <summary>
    /// Binds the comment commands on a document. Each change goes to the workspace and then calls
    /// _pub.Schedule so the interface receives the new state; comments.add also answers the created
    /// note.
    /// </summary>
    private void RegisterComments()
    {
        _bridge.On("comments.add", c =>
        {
            var it = Doc(c);
            var note = _ws.AddComment(it, CallParams.Obj<PdfComment>(c, "comment"));
            _pub.Schedule();
            return note;
        });
        _bridge.On("comments.update", c =>
        {
            // text, color, resolved and box are read with the optional readers and passed on as
            // they come, nulls included.
            _ws.UpdateComment(Doc(c), CallParams.Str(c, "id"), CallParams.StrOr(c, "text"), CallParams.StrOr(c, "color"),
                CallParams.ObjOr<BoolBox>(c, "resolved")?.Value, CallParams.ObjOr<float[]>(c, "box"));
            _pub.Schedule();
        });
        _bridge.On("comments.reply", c =>
        {
            _ws.ReplyComment(Doc(c), CallParams.Str(c, "id"), CallParams.Str(c, "text"));
            _pub.Schedule();
        });
        _bridge.On("comments.remove", c =>
        {
            _ws.RemoveComment(Doc(c), CallParams.Str(c, "id"));
            _pub.Schedule();
        });
        // The words of a page with their boxes, read off the interface thread.
        _bridge.On("page.words", async c =>
        {
            var it = Doc(c);
            var page = CallParams.Int(c, "page");
            // Words are extracted on the thread pool from the file at the document's path. Each
            // comes back with its text and box as t, x, y, w and h.
            return await Task.Run(() => PdfCompare.Words(it.Path, page)
                .Select(w => new { t = w.Text, x = w.Box.X, y = w.Box.Y, w = w.Box.Width, h = w.Box.Height }).ToList());
        });
    }

    // Comparing a document with another one ──────────────────────────────────────────
    private void RegisterCompare()
    {
        // Answers null on a cancelled dialog, and otherwise the same description compare.describe
        // gives.
        _bridge.On("compare.pick", async _ =>
        {
            using var ofd = new OpenFileDialog { Title = L.T("Select a PDF File"), Filter = L.T("PDF Documents|*.pdf") };
            return ofd.ShowDialog(_owner) == DialogResult.OK ? await DescribeAsync(ofd.FileName) : null;
        });
        _bridge.On("compare.describe", async c => await DescribeAsync(CallParams.Str(c, "path")));
        // The comparison, written as a report that is opened in the app. Cancelled: null.
        _bridge.On("compare.run", async c =>
        {
            var oldPath = CallParams.Str(c, "oldPath");
            var newPath = CallParams.Str(c, "newPath");
            // Both paths come from the call and are checked again here, since the files may have
            // gone since they were described.
            if (!File.Exists(oldPath) || !File.Exists(newPath))
            {
                throw new BridgeException(L.T("One of the files no longer exists."));
            }

            // Reports go under the local application data.
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Sign PDF", L.T("Comparisons"));
            Directory.CreateDirectory(dir);
            // ToPdf.FreePath picks the report's path in that folder from the translated prefix and
            // the new file's name.
            var target = ToPdf.FreePath(dir, L.T("Comparison - ") + Path.GetFileNameWithoutExtension(newPath));
            // Starting a comparison cancels any running one. This run keeps its own source in cts,
            // so the finally block clears _compare only if no newer comparison has replaced it.
            _compare?.Cancel();
            var cts = _compare = new System.Threading.CancellationTokenSource();
            // Progress<T> is created on the calling thread, so each report is posted back there
            // before it is emitted as compareProgress.
            var progress = new Progress<(int Step, int Of)>(p => _bridge.Emit("compareProgress", new { step = p.Step, of = p.Of }));
            try
            {
                var r = await PdfCompare.RunAsync(oldPath, newPath, CallParams.Bool(c, "textOnly", false), target, progress, cts.Token);
                // The report is opened in the app as a document. If it cannot be opened, the call
                // fails even though the report file was written.
                var item = _ws.OpenForConvert(r.Report)
                    ?? throw new BridgeException(L.T("The report can't be opened."));
                _pub.Schedule();
                return new { docId = item.Id, report = r.Report, total = r.Total, inserted = r.Inserted, deleted = r.Deleted, replaced = r.Replaced, visual = r.Visual };
            }
            catch (OperationCanceledException)
            {
                // A cancelled comparison, including one replaced by a newer compare.run, answers
                // null.
                return null;
            }
            finally
            {
                if (ReferenceEquals(_compare, cts))
                {
                    _compare = null;
                }
            }
        });
        _bridge.On("compare.cancel", _ => _compare?.Cancel());
    }

    // A file picked for comparing: its page count and a thumbnail of the first page.
    private static async Task<object?> DescribeAsync(string path)
    {
        // Checks that the file exists and ends in .pdf in any case. An unreadable page count is an
        // error, while a failed thumbnail only leaves thumb null. The thumbnail is the first page
        // rendered with 240 and sent as a JPEG data URL.
        if (!File.Exists(path) || !path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            throw new BridgeException(L.T("Select a PDF file."));
        }

        int pages;
        try
        {
            pages = PdfStamper.ReadPages(path).Pages.Count;
        }
        catch
        {
            throw new BridgeException(L.T("The PDF file can't be opened."));
        }

        string? thumb = null;
        try
        {
            using var bmp = await PdfRasterizer.RenderAsync(path, 0, 240);
            using var ms = new MemoryStream();
            bmp.Save(ms, ImageFormat.Jpeg);
            thumb = "data:image/jpeg;base64," + Convert.ToBase64String(ms.ToArray());
        }
        catch
        {
        }

        return new { path, name = Path.GetFileName(path), pages, thumb };
    }

    // Files written by the app, which the interface may show or open.
    private readonly HashSet<string> _exported = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// _bridge must be assigned before the Register calls, since each of them calls _bridge.On. The
    /// other services are stored first as well, so no handler can run against an unset field.
    /// </summary>
    public Api(Bridge bridge, Workspace ws, Snapshot snap, StatePublisher pub, MainWindow owner, AccessService access, UpdateService update)
    {
        _bridge = bridge;
        _ws = ws;
        _snap = snap;
        _pub = pub;
        _owner = owner;
        _access = access;
        _update = update;
        RegisterApp();
        RegisterWindow();
        RegisterAccount();
        RegisterUpdate();
        RegisterDocuments();
        RegisterPages();
        RegisterSlots();
        RegisterEditor();
        RegisterOptions();
        RegisterCloud();
        RegisterAssistant();
        RegisterExport();
        RegisterToPdf();
        RegisterCompare();
        RegisterComments();
        RegisterOptimize();
        RegisterScan();
    }

    private void RegisterApp()
    {
        // Answers the full state snapshot the interface starts from.
        _bridge.On("app.ready", _ => _snap.State());
        _bridge.On("app.defaultPdfApp", _ => FileAssociation.OpenDefaultAppsSettings());
        // Both are open before the account is verified (Bridge.OpenWithoutAccess).
        _bridge.On("app.version", _ => UpdateService.Current);
        _bridge.On("app.openUrl", c => MainWindow.OpenExternal(CallParams.Str(c, "url")));
    }

    private void RegisterWindow()
    {
        _bridge.On("window.state", _ => _owner.ChromeState());
        _bridge.On("window.minimize", _ => _owner.WindowState = FormWindowState.Minimized);
        _bridge.On("window.toggleMaximize", _ => _owner.WindowState =
            _owner.WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized);
        // Close is queued on the window's thread instead of running inside the bridge call.
        // A block, so the call answers null rather than the unserialisable IAsyncResult.
        _bridge.On("window.close", _ => { _owner.BeginInvoke(_owner.Close); });
        // The resize from the top edge starts on the window's thread after the call has answered;
        // edge is passed through as text.
        _bridge.On("window.resizeTop", c =>
        {
            var edge = CallParams.Str(c, "edge");
            _owner.BeginInvoke(() => _owner.BeginResizeTop(edge));
        });
        _bridge.On("window.loginLayout", c =>
        {
            var on = CallParams.Bool(c, "on");
            // The layout switch is queued on the window's thread the same way, so the call answers
            // before the layout changes.
            _owner.BeginInvoke(() => _owner.SetLoginLayout(on));
        });
    }

    // Looking up what a call refers to ───────────────────────────────────

    private PdfItem Doc(Bridge.Call c) =>
        _ws.Find(CallParams.Str(c, "docId")) ?? throw new BridgeException(L.T("The document is no longer open."));

    /// <summary>
    /// page is 0-based and must fall inside the document's page list. With 3 pages, 0 to 2 pass,
    /// while 3 or -1 fail with 'The page doesn't exist.'
    /// </summary>
    private int Page(Bridge.Call c, PdfItem it)
    {
        var p = CallParams.Int(c, "page");
        return p >= 0 && p < it.Pages.Count ? p : throw new BridgeException(L.T("The page doesn't exist."));
    }

    /// <summary>
    /// The workspace's current document, which can be null. Slots and SlotIndex use the slots of
    /// this document, not those of a docId in the call.
    /// </summary>
    private PdfItem? Cur => _ws.Current;

    private List<StampSlot> Slots => _ws.SlotsOf(Cur);

    /// <summary>
    /// Checks the index against the current document's slot list; name lets a call carry the index
    /// under another parameter than 'slot'.
    /// </summary>
    private int SlotIndex(Bridge.Call c, string name = "slot")
    {
        var i = CallParams.Int(c, name);
        return i >= 0 && i < Slots.Count ? i : throw new BridgeException(L.T("The stamp doesn't exist."));
    }

    // A date from the interface: ISO ("iso") or the application's own format ("date").
    private string DateParam(Bridge.Call c)
    {
        // When 'iso' is present it decides alone: a value FromIso cannot read fails the call
        // instead of falling back to 'date'.
        var iso = CallParams.StrOr(c, "iso");
        var d = iso != null ? _ws.FromIso(iso) : CallParams.StrOr(c, "date");
        return d ?? throw new BridgeException(L.T("Invalid date."));
    }

    // Opens a file (or URL) with what the system offers.
    internal static void Shell(string target)
    {
        // Every failure, the xdg-open fallback included, is swallowed, so callers get no signal
        // when nothing opened.
        try
        {
            try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
            // Mono's shell execute fails even where the desktop's opener is present: it is run as the shell would run it.
            catch (System.ComponentModel.Win32Exception) { Process.Start(new ProcessStartInfo("xdg-open", "\"" + target + "\"") { UseShellExecute = false }); }
        }
        catch
        {
        }
    }

    // Documents ──────────────────────────────────────────────────────
    private void RegisterDocuments()
    {
        // Picked files open through AddAsync, which answers the ids of the items added. A
        // cancelled dialog answers an empty array.
        _bridge.On("docs.pick", async _ =>
        {
            using var ofd = new OpenFileDialog
            {
                Filter = L.T("PDF Documents and Projects|*.pdf;*{0}|PDF Documents|*.pdf|Sign PDF Projects|*{1}", ProjectFile.Extension, ProjectFile.Extension),
                Multiselect = true,
                Title = L.T("Open"),
            };
            if (ofd.ShowDialog(_owner) != DialogResult.OK)
            {
                return Array.Empty<string>();
            }

            return await AddAsync(ofd.FileNames);
        });
        // Dropped files arrive in c.Files and go the same way as picked ones.
        _bridge.On("docs.drop", async c => await AddAsync(c.Files));
        _bridge.On("docs.openRecent", async c =>
        {
            var path = CallParams.Str(c, "path");
            // A recent entry whose file is gone is removed, a save is queued and the state is
            // published before the error is thrown, so the stale entry leaves the list.
            if (!File.Exists(path))
            {
                _ws.Settings.RecentFiles.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
                _ws.QueueSave();
                _pub.Schedule();
                throw new BridgeException(L.T("The file no longer exists."));
            }

            return await AddAsync(new[] { path });
        });
        _bridge.On("docs.removeRecent", c =>
        {
            _ws.Settings.RecentFiles.RemoveAll(p => string.Equals(p, CallParams.Str(c, "path"), StringComparison.OrdinalIgnoreCase));
            _ws.QueueSave();
            _pub.Schedule();
        });
        _bridge.On("docs.showRecentInFolder", c =>
        {
            // The path must match a recent entry, ignoring case, and the stored spelling is what
            // Explorer receives. A failure to start Explorer is ignored.
            var path = _ws.Settings.RecentFiles.FirstOrDefault(p => string.Equals(p, CallParams.Str(c, "path"), StringComparison.OrdinalIgnoreCase));
            if (path == null || !File.Exists(path))
            {
                throw new BridgeException(L.T("The file no longer exists."));
            }

            try
            {
                Process.Start("explorer.exe", "/select,\"" + path + "\"");
            }
            catch
            {
            }
        });
        // An action on several recent files; only paths that are in the recent list are touched.
        _bridge.On("docs.recentBatch", c =>
        {
            // Requested paths are mapped to their stored recent entries. Paths not in the list are
            // dropped, and so are duplicates that differ only in case.
            var action = CallParams.Str(c, "action");
            var paths = CallParams.Obj<string[]>(c, "paths")
                .Select(p => _ws.Settings.RecentFiles.FirstOrDefault(r => string.Equals(r, p, StringComparison.OrdinalIgnoreCase)))
                .OfType<string>()
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            var failed = new List<string>();
            var done = 0;
            switch (action)
            {
                // remove only forgets the entries; the files on disk are untouched.
                case "remove":
                    foreach (var p in paths)
                    {
                        ForgetRecent(p);
                        done++;
                    }

                    break;
                // duplicate copies each file next to the original, named with the translated word
                // for 'copy' appended, or with ' (2)' and up when that name is taken, and adds the
                // copy to the recent list. A missing original is forgotten and reported as failed.
                case "duplicate":
                    foreach (var p in paths)
                    {
                        if (!File.Exists(p))
                        {
                            ForgetRecent(p);
                            failed.Add(Path.GetFileName(p));
                            continue;
                        }

                        try
                        {
                            var copy = FreeName(Path.GetDirectoryName(p)!, Path.GetFileNameWithoutExtension(p) + " " + L.T("copy"), Path.GetExtension(p));
                            File.Copy(p, copy);
                            _ws.Settings.AddRecent(copy);
                            done++;
                        }
                        catch
                        {
                            failed.Add(Path.GetFileName(p));
                        }
                    }

                    break;
                case "move":
                    // move asks for a folder once. Cancelling answers zero done and no failures,
                    // without saving. Files that are missing, or open in the app, are reported as
                    // failed.
                    using (var fbd = new FolderBrowserDialog { Description = L.T("Move to folder"), UseDescriptionForTitle = true, ShowNewFolderButton = true })
                    {
                        if (fbd.ShowDialog(_owner) != DialogResult.OK)
                        {
                            return new { done = 0, failed = Array.Empty<string>() };
                        }

                        foreach (var p in paths)
                        {
                            // An open document stays where it is.
                            if (!File.Exists(p) || IsOpen(p))
                            {
                                failed.Add(Path.GetFileName(p));
                                continue;
                            }

                            try
                            {
                                var target = Path.Combine(fbd.SelectedPath, Path.GetFileName(p));
                                // A file already in the chosen folder counts as done without being
                                // moved.
                                if (string.Equals(target, p, StringComparison.OrdinalIgnoreCase))
                                {
                                    done++;
                                    continue;
                                }

                                // Otherwise a free name is chosen in the target folder, and the
                                // recent entry is rewritten in place, keeping its position in the
                                // list.
                                target = FreeName(fbd.SelectedPath, Path.GetFileNameWithoutExtension(p), Path.GetExtension(p));
                                File.Move(p, target);
                                var at = _ws.Settings.RecentFiles.FindIndex(r => string.Equals(r, p, StringComparison.OrdinalIgnoreCase));
                                if (at >= 0)
                                {
                                    _ws.Settings.RecentFiles[at] = target;
                                }

                                done++;
                            }
                            catch
                            {
                                failed.Add(Path.GetFileName(p));
                            }
                        }
                    }

                    break;
                // trash sends existing files to the Recycle Bin, showing only error dialogs, and
                // forgets the entry even when the file was already gone. Open documents are
                // refused.
                case "trash":
                    foreach (var p in paths)
                    {
                        if (IsOpen(p))
                        {
                            failed.Add(Path.GetFileName(p));
                            continue;
                        }

                        try
                        {
                            if (File.Exists(p))
                            {
                                Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(p, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
                            }

                            ForgetRecent(p);
                            done++;
                        }
                        catch
                        {
                            failed.Add(Path.GetFileName(p));
                        }
                    }

                    break;
                default:
                    // An unknown action throws before anything is saved. Every known action,
                    // except a cancelled move, ends by queueing a save and publishing.
                    throw new BridgeException(L.T("Unknown action."));
            }

            _ws.QueueSave();
            _pub.Schedule();
            return new { done, failed };
        });
        _bridge.On("docs.clearRecent", _ =>
        {
            _ws.Settings.RecentFiles.Clear();
            _ws.QueueSave();
            _pub.Schedule();
        });
        // Passes whatever Find gives for the optional docId, null included, to the publisher's
        // Watch.
        _bridge.On("docs.watch", c => _pub.Watch(_ws.Find(CallParams.StrOr(c, "docId"))));
        _bridge.On("docs.remove", c => _ws.Remove(Doc(c)));
        _bridge.On("docs.reanalyze", async c =>
        {
            // Without docId every document is analysed again; with one, only that document, which
            // must still be open.
            if (CallParams.StrOr(c, "docId") == null)
            {
                await _ws.ReanalyzeAllAsync();
            }
            else
            {
                await _ws.AnalyzeAsync(Doc(c));
            }

            return null;
        });
        _bridge.On("docs.groups", async c =>
        {
            var it = Doc(c);
            var (groups, rest, count) = await _ws.GroupsAsync(it);
            var suggested = Workspace.SuggestedStamps(it);
            // The 0 is passed as a fixed value. Only the page of each suggested stamp is
            // sent.
            return new GroupsDto(groups.Select(ToGroupDto).ToList(), rest.Select(ToGroupDto).ToList(), count, 0,
                suggested.Select(s => s.Page).ToList());
        });
        _bridge.On("existing.acceptSuggested", c => _ws.AcceptSuggestedSeals(Doc(c)));
        _bridge.On("docs.stampAllPages", async c =>
        {
            await _ws.ApplyEverywhereAsync(Doc(c));
            return null;
        });
        _bridge.On("docs.clearStamps", c => _ws.ClearStamps(Doc(c)));
        // The proposed name is the source name plus the configured suffix. The dialog starts in
        // the folder of the signed output when there is one, or in HomeDir otherwise. Cancelling
        // answers false.
        _bridge.On("docs.saveAs", async c =>
        {
            var it = Doc(c);
            using var sfd = new SaveFileDialog
            {
                Title = L.T("Save As"),
                Filter = L.T("PDF Document|*.pdf"),
                FileName = Path.GetFileNameWithoutExtension(it.Path) + _ws.Settings.Suffix + ".pdf",
                InitialDirectory = it.OutputPath != null ? Path.GetDirectoryName(it.OutputPath) : Workspace.HomeDir(it),
                OverwritePrompt = true,
            };
            if (sfd.ShowDialog(_owner) != DialogResult.OK)
            {
                return false;
            }

            return await _ws.SaveAsAsync(it, sfd.FileName);
        });
        _bridge.On("docs.saveProject", async c =>
        {
            var it = Doc(c);
            // saveAs forces the dialog; otherwise a project that already has a path is saved there
            // directly, without asking.
            var path = CallParams.Bool(c, "saveAs", false) ? null : it.ProjectPath;
            if (path == null)
            {
                using var sfd = new SaveFileDialog
                {
                    Title = L.T("Save Project"),
                    Filter = L.T("Sign PDF Project|*{0}", ProjectFile.Extension),
                    FileName = Workspace.BaseName(it) + ProjectFile.Extension,
                    InitialDirectory = it.ProjectPath != null ? Path.GetDirectoryName(it.ProjectPath) : Workspace.HomeDir(it),
                    OverwritePrompt = true,
                };
                if (sfd.ShowDialog(_owner) != DialogResult.OK)
                {
                    return false;
                }

                path = sfd.FileName;
            }

            return await _ws.SaveProjectAsync(it, path);
        });
        // Signs the given documents, or all of them.
        _bridge.On("docs.sign", async c =>
        {
            // docIds is read only when params is an object that has it; otherwise every open
            // document is signed. Ids that match no open document are ignored.
            var ids = c.Params.ValueKind == JsonValueKind.Object && c.Params.TryGetProperty("docIds", out var list)
                ? list.EnumerateArray().Select(x => x.GetString()).ToHashSet()
                : null;
            var items = _ws.Items.Where(i => ids == null || ids.Contains(i.Id)).ToList();
            return await _ws.SignAsync(items);
        });
        _bridge.On("docs.open", c =>
        {
            var it = Doc(c);
            // 'which' set to 'signed' picks OutputPath, which may be null, and any other value
            // picks the source. A null path and a missing file give the same error.
            var path = CallParams.StrOr(c, "which") == "signed" ? it.OutputPath : it.Path;
            if (path == null || !File.Exists(path))
            {
                throw new BridgeException(L.T("The file no longer exists."));
            }

            Shell(path);
        });
        _bridge.On("docs.showInFolder", c =>
        {
            var it = Doc(c);
            var path = CallParams.StrOr(c, "which") == "signed" ? it.OutputPath : it.Path;
            if (path == null || !File.Exists(path))
            {
                throw new BridgeException(L.T("The file no longer exists."));
            }

            try
            {
                Process.Start("explorer.exe", "/select,\"" + path + "\"");
            }
            catch
            {
            }
        });
        // Copies the source path, not the signed output.
        _bridge.On("docs.copyPath", c => Clipboard.SetText(Doc(c).Path));
    }

    /// <summary>
    /// True when any open document's source path equals path, ignoring case; move and trash refuse
    /// such files.
    /// </summary>
    private bool IsOpen(string path) =>
        _ws.Items.Any(i => string.Equals(i.Path, path, StringComparison.OrdinalIgnoreCase));

    private void ForgetRecent(string path) =>
        _ws.Settings.RecentFiles.RemoveAll(r => string.Equals(r, path, StringComparison.OrdinalIgnoreCase));

    // A file name not yet taken in the folder: "name (2).ext", "name (3).ext"…
    private static string FreeName(string dir, string name, string ext)
    {
        // Starts at 'name.ext' and counts up from 2. With 'a.pdf' and 'a (2).pdf' present, the
        // answer is 'a (3).pdf'. Only existing files block a name.
        var path = Path.Combine(dir, name + ext);
        var n = 2;
        while (File.Exists(path))
        {
            path = Path.Combine(dir, $"{name} ({n}){ext}");
            n++;
        }

        return path;
    }

    private static GroupDto ToGroupDto(PageGroup g) => new(g.Title, g.Pages, g.Report, g.Index, g.Of);

    /// <summary>
    /// Runs synchronously and wraps its result in a finished task. _pub.Flush is called before the
    /// ids of the added items are returned.
    /// </summary>
    private Task<object> AddAsync(IEnumerable<string> paths)
    {
        var added = _ws.AddFiles(paths);
        _pub.Flush();
        return Task.FromResult<object>(added.Select(i => i.Id).ToArray());
    }

    // The stamp editor ──────────────────────────────────────────────────
    private void RegisterEditor()
    {
        // Opens the editor for a slot of the current document. The answer holds a deep copy of its
        // design, the element definitions and capabilities of every style, the style list, the
        // marks and the date font.
        _bridge.On("editor.open", c =>
        {
            var index = SlotIndex(c);
            var slot = Slots[index];
            // A copy, so the editor never changes the stamp before it is saved.
            var design = JsonSerializer.Deserialize<StampDesign>(JsonSerializer.Serialize(slot.Design))!;
            var elements = new Dictionary<string, List<ElementDefDto>>();
            // Element lists are keyed by the camel-case style name, such as 'customSignature', the
            // same keys that thumbs and StyleTexts use.
            foreach (var style in Enum.GetValues<StampStyle>())
            {
                var list = new List<ElementDefDto>();
                foreach (var el in StampDesigner.ElementsFor(style))
                {
                    var key = StampDesigner.KeyFor(style, el.Name);
                    StampDesigner.El(design, key);
                    var caps = el.Caps;
                    list.Add(new ElementDefDto(key, el.Name, el.Title, el.IsText,
                        caps.HasFlag(ElCaps.Font), caps.HasFlag(ElCaps.Size), caps.HasFlag(ElCaps.Style),
                        caps.HasFlag(ElCaps.Underline), caps.HasFlag(ElCaps.Color), caps.HasFlag(ElCaps.Padding),
                        caps.HasFlag(ElCaps.Thickness)));
                }

                elements[Camel(style)] = list;
            }

            return new
            {
                slot = index,
                name = _ws.SlotName(Cur, index),
                draft = new EditorDraft(design, slot.InnerText, _ws.ToIso(slot.Date) ?? DateTime.Today.ToString("yyyy-MM-dd")),
                styles = Enum.GetValues<StampStyle>().Select(Style).ToList(),
                elements,
                marks = StampDesigner.MarkNames,
                dateFont = StampDesigner.FontOf(design, "date"),
            };
        });
        _bridge.On("editor.render", c =>
        {
            // The draft is rendered as a slot of its own, not the stored slot, with the date
            // format from the call or an empty one.
            var draft = CallParams.Obj<EditorDraft>(c, "draft");
            var slot = SlotOf(draft);
            slot.DateFormat = CallParams.StrOr(c, "dateFormat") ?? "";
            using var bmp = StampDesigner.Render(slot, _ws.Settings);
            // LastSignatureBounds is static state left by the Render call just above, so it has to
            // be read right after it. It is sent only for the CustomSignature style, and only when
            // not empty.
            var signature = StampDesigner.LastSignatureBounds;
            return new
            {
                image = DataUrl(bmp),
                width = bmp.Width,
                height = bmp.Height,
                pxPerMm = StampDesigner.PxPerMm,
                signature = draft.Design.Style == StampStyle.CustomSignature && !signature.IsEmpty ? RectDto.Of(signature) : null,
            };
        });
        // A preview of the draft in every style; the other styles keep their own texts.
        _bridge.On("editor.thumbs", c =>
        {
            var draft = CallParams.Obj<EditorDraft>(c, "draft");
            // One AppSettings object is reused for every style. The draft's own style renders the
            // draft as it is, and each other style renders a JSON copy of the design carrying that
            // style's saved texts, or a fresh StyleTexts when none are saved.
            var settings = new AppSettings { Design = draft.Design, DateFormat = _ws.Settings.DateFormat };
            settings.Inner.Text = draft.Inner;
            settings.Date.Text = DateText(draft);
            var thumbs = new Dictionary<string, string>();
            foreach (var style in Enum.GetValues<StampStyle>())
            {
                if (style != draft.Design.Style)
                {
                    var texts = draft.Design.StyleTexts.GetValueOrDefault(Camel(style)) ?? new StyleTexts();
                    settings.Design = JsonSerializer.Deserialize<StampDesign>(JsonSerializer.Serialize(draft.Design))!;
                    settings.Design.Company = texts.Company;
                    settings.Design.Line2 = texts.Line2;
                    settings.Design.Line3 = texts.Line3;
                    settings.Inner.Text = texts.Inner;
                }
                else
                {
                    settings.Design = draft.Design;
                    settings.Inner.Text = draft.Inner;
                }

                // Rendered for the given style with 3f; the PNG data URL is stored under the
                // camel-case style name.
                using var bmp = StampDesigner.Render(settings, style, 3f);
                thumbs[Camel(style)] = DataUrl(bmp);
            }

            return thumbs;
        });
        _bridge.On("editor.marks", c =>
        {
            // color is an ARGB integer. Each mark is drawn anti-aliased at size 30, centred in a
            // 40×40 transparent bitmap, and the list follows MarkNames order.
            var color = Color.FromArgb(CallParams.Int(c, "color"));
            return StampDesigner.MarkNames.Select((_, i) =>
            {
                using var bmp = new Bitmap(40, 40, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                using (var g = Graphics.FromImage(bmp))
                {
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    StampDesigner.DrawMark(g, i, new PointF(20f, 20f), 30f, color, 2.6f);
                }

                return DataUrl(bmp);
            }).ToList();
        });
        // Empty names are dropped and duplicates merged, and the rest is sorted ignoring case in
        // the current culture.
        _bridge.On("editor.fonts", _ => _fonts ??= new System.Drawing.Text.InstalledFontCollection().Families
            .Select(f => f.Name)
            .Where(n => n.Length > 0)
            .Distinct()
            .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase)
            .ToArray());
        _bridge.On("editor.loadSignature", _ =>
        {
            using var ofd = new OpenFileDialog
            {
                Title = L.T("Select Signature"),
                Filter = L.T("Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff|All files|*.*"),
            };
            if (ofd.ShowDialog(_owner) != DialogResult.OK)
            {
                return null;
            }

            try
            {
                // ImportSignature's result is returned as it is; any exception becomes a message
                // with the original text appended.
                return StampDesigner.ImportSignature(ofd.FileName);
            }
            catch (Exception ex)
            {
                throw new BridgeException(L.T("The signature couldn't be loaded: ") + ex.Message);
            }
        });
        _bridge.On("editor.signatureImage", c =>
        {
            var path = CallParams.Str(c, "path");
            // A missing file answers null rather than an error. The image is copied into a new
            // Bitmap while its stream is still open.
            if (!File.Exists(path))
            {
                return null;
            }

            using var fs = File.OpenRead(path);
            using var img = Image.FromStream(fs);
            using var bmp = new Bitmap(img);
            return DataUrl(bmp);
        });
        _bridge.On("editor.export", c =>
        {
            var index = SlotIndex(c);
            var draft = CallParams.Obj<EditorDraft>(c, "draft");
            var name = (CallParams.StrOr(c, "name") ?? _ws.SlotName(Cur, index)).Trim();
            // Any format other than png, jpg, bmp or tiff exports the stamp file itself.
            var (filter, ext) = CallParams.Str(c, "format") switch
            {
                "png" => (L.T("PNG image (transparent background)|*.png"), ".png"),
                "jpg" => (L.T("JPEG image|*.jpg"), ".jpg"),
                "bmp" => (L.T("BMP image|*.bmp"), ".bmp"),
                "tiff" => (L.T("TIFF image|*.tif"), ".tif"),
                _ => ("Sign PDF (*.spstamp)|*.spstamp", StampFile.Extension),
            };
            using var sfd = new SaveFileDialog
            {
                Title = L.T("Export Stamp"),
                Filter = filter,
                FileName = SafeName(name) + ext,
                AddExtension = true,
            };
            if (sfd.ShowDialog(_owner) != DialogResult.OK)
            {
                return null;
            }

            var slot = Slots[index];
            // The stamp file keeps the design and inner text unrendered, together with the slot's
            // settings; only the image formats render the draft.
            if (ext == StampFile.Extension)
            {
                StampFile.Save(sfd.FileName, name, draft.Design, draft.Inner ?? "", StampFile.SettingsOf(slot));
                return sfd.FileName;
            }

            var render = SlotOf(draft);
            // The date format from the call wins over the slot's, and the background colour always
            // comes from the saved slot.
            render.DateFormat = CallParams.StrOr(c, "dateFormat") ?? slot.DateFormat;
            render.BackgroundArgb = slot.BackgroundArgb;
            using var bmp = StampDesigner.Render(render, _ws.Settings);
            // 12 pixels per millimetre.
            bmp.SetResolution(304.8f, 304.8f);
            // PNG keeps transparency. Other formats are flattened onto white at the same
            // resolution.
            if (ext == ".png")
            {
                bmp.Save(sfd.FileName, ImageFormat.Png);
            }
            else
            {
                // Formats without transparency get a white background.
                using var flat = new Bitmap(bmp.Width, bmp.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                flat.SetResolution(bmp.HorizontalResolution, bmp.VerticalResolution);
                using (var g = Graphics.FromImage(flat))
                {
                    g.Clear(Color.White);
                    g.DrawImage(bmp, 0, 0, bmp.Width, bmp.Height);
                }

                flat.Save(sfd.FileName, ext == ".jpg" ? ImageFormat.Jpeg : ext == ".bmp" ? ImageFormat.Bmp : ImageFormat.Tiff);
            }

            return sfd.FileName;
        });
        _bridge.On("editor.import", _ =>
        {
            using var ofd = new OpenFileDialog { Title = L.T("Import Stamp"), Filter = "Sign PDF (*.spstamp)|*.spstamp" };
            if (ofd.ShowDialog(_owner) != DialogResult.OK)
            {
                return null;
            }

            try
            {
                var (name, design, inner, settings) = StampFile.Load(ofd.FileName);
                // A style the plan does not allow is refused at import as well as at save.
                var why = PlanLimits.WhyNotStyle(design.Style);
                if (why != null)
                {
                    throw new BridgeException(why);
                }

                return new { name, draft = new EditorDraft(design, inner, DateTime.Today.ToString("yyyy-MM-dd")), settings };
            }
            catch (InvalidDataException ex)
            {
                throw new BridgeException(ex.Message);
            }
            catch (Exception ex) when (ex is not BridgeException)
            {
                throw new BridgeException(L.T("The stamp file can't be read."));
            }
        });
        _bridge.On("editor.save", c =>
        {
            var index = SlotIndex(c);
            var draft = CallParams.Obj<EditorDraft>(c, "draft");
            // A style the plan does not allow answers { error } instead of throwing, and nothing
            // is saved.
            var why = PlanLimits.WhyNotStyle(draft.Design.Style);
            if (why != null)
            {
                return new { error = why };
            }

            var slot = Slots[index];
            var settings = CallParams.ObjOr<StampFileSettings>(c, "settings");
            // Settings from the call, when present, are applied to the slot before its design and
            // text are replaced.
            if (settings != null)
            {
                StampFile.Apply(slot, settings);
            }

            slot.Design = draft.Design;
            slot.InnerText = draft.Inner ?? "";
            var date = DateText(draft);
            // The order matters: FreezeDates is called while slot.Date still holds the old value,
            // and DateTouched marks the slot's date as set from the editor.
            if (date != slot.Date)
            {
                // Stamps already placed keep the date they had.
                _ws.FreezeDates(Cur, index);
                slot.Date = date;
                slot.DateTouched = true;
            }

            var name = CallParams.StrOr(c, "name");
            // The name is stored only when, trimmed, it differs from the name the slot shows now,
            // so confirming the shown name leaves Name as it was.
            if (name != null && name.Trim() != _ws.SlotName(Cur, index))
            {
                slot.Name = name.Trim();
            }

            // DesignChanged runs last, after design, text, date and name have all been set.
            _ws.DesignChanged(Cur, index);
            return null;
        });
    }

    /// <summary>
    /// A throwaway slot for rendering a draft. The date comes from DateText, so a missing or
    /// unreadable ISO date renders as today.
    /// </summary>
    private StampSlot SlotOf(EditorDraft d) =>
        new() { Design = d.Design, InnerText = d.Inner ?? "", Date = DateText(d) };

    /// <summary>
    /// Each character invalid in file names becomes a space, so 'a/b' gives 'a b'. A name left
    /// blank becomes the translated 'Stamp'.
    /// </summary>
    private static string SafeName(string name)
    {
        foreach (var ch in Path.GetInvalidFileNameChars())
        {
            name = name.Replace(ch, ' ');
        }

        return string.IsNullOrWhiteSpace(name) ? L.T("Stamp") : name.Trim();
    }

    private string DateText(EditorDraft d) => _ws.FromIso(d.DateIso) ?? _ws.Today();

    /// <summary>
    /// Default size from the designer, a title and description, and WhyNotStyle's reason, which is
    /// null for an allowed style.
    /// </summary>
    private static StyleDto Style(StampStyle st)
    {
        var (width, height) = StampDesigner.DefaultSize(st);
        var (title, description) = st switch
        {
            StampStyle.Round => (L.T("Round"), L.T("Circular text, center text and date.")),
            StampStyle.Square => (L.T("Square"), L.T("Text centered in a square frame.")),
            StampStyle.Rectangle => (L.T("Rectangular"), L.T("Text centered in a rectangular frame.")),
            StampStyle.Oval => (L.T("Oval"), L.T("Text centered in an oval outline.")),
            StampStyle.Registry => (L.T("Registry"), L.T("Registration number and date.")),
            StampStyle.CustomSignature => (L.T("Custom Signature"), L.T("Name, company, mark, date and handwritten signature.")),
            _ => (L.T("Date Stamp"), L.T("Framed date, with company and notes.")),
        };
        return new StyleDto(Camel(st), StampDesigner.StyleName(st), width, height, title, description, PlanLimits.WhyNotStyle(st));
    }

    /// <summary>
    /// 'CustomSignature' becomes 'customSignature'. These keys tie the element lists, thumbnails
    /// and StyleTexts together.
    /// </summary>
    private static string Camel(StampStyle st) => JsonNamingPolicyCamel(st.ToString());

    private static string JsonNamingPolicyCamel(string s) => JsonNamingPolicy.CamelCase.ConvertName(s);

    /// <summary>
    /// Encoded as PNG, so transparency survives in the data URL.
    /// </summary>
    private static string DataUrl(Bitmap b)
    {
        using var ms = new MemoryStream();
        b.Save(ms, ImageFormat.Png);
        return "data:image/png;base64," + Convert.ToBase64String(ms.ToArray());
    }

    // Exporting a PDF to other formats ──────────────────────────────────
    private void RegisterExport()
    {
        // Opens a PDF for conversion, from the given path or from a dialog. Cancelling answers
        // null, and a file the workspace cannot open is an error.
        _bridge.On("docs.openConvert", c =>
        {
            var path = CallParams.StrOr(c, "path");
            if (path == null)
            {
                using var ofd = new OpenFileDialog { Title = L.T("Select a PDF File"), Filter = L.T("PDF Documents|*.pdf") };
                if (ofd.ShowDialog(_owner) != DialogResult.OK)
                {
                    return null;
                }

                path = ofd.FileName;
            }

            var item = _ws.OpenForConvert(path) ?? throw new BridgeException(L.T("The PDF file can't be opened."));
            _pub.Schedule();
            return item.Id;
        });
        _bridge.On("docs.toStamp", c =>
        {
            _ws.SwitchToStamp(Doc(c));
            _pub.Schedule();
        });
        _bridge.On("export.languages", _ =>
        {
            var def = OcrLanguages.Default();
            // Each language is sent with its tag, name and tier, and flagged when it is
            // OcrLanguages.Default().
            return OcrLanguages.All.Select(l => new { tag = l.Tag, name = l.Name, tier = l.Tier, isDefault = l.Tag == def }).ToList();
        });
        _bridge.On("export.docPath", c => Doc(c).Path);
        _bridge.On("export.run", async c =>
        {
            var path = CallParams.Str(c, "path");
            // The path must exist and end in .pdf. format is parsed ignoring case, and dpi is
            // clamped to 72–600 with 150 when absent, so 1200 becomes 600.
            if (!File.Exists(path) || !path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                throw new BridgeException(L.T("The PDF file no longer exists."));
            }

            if (!Enum.TryParse<ExportFormat>(CallParams.Str(c, "format"), true, out var format))
            {
                throw new BridgeException(L.T("Unknown format."));
            }

            var dpi = Math.Clamp(CallParams.IntOr(c, "dpi", 150), 72, 600);
            var lang = CallParams.StrOr(c, "lang");
            var dir = Path.GetDirectoryName(path);
            var baseName = Path.GetFileNameWithoutExtension(path);
            string target;
            // Formats with one file per page ask for a folder; the others ask for a single file
            // named after the source. Cancelling either dialog answers null.
            if (PdfExporter.PerPage(format))
            {
                // One file per page: a folder is picked.
                using var fbd = new FolderBrowserDialog
                {
                    Description = L.T("Select the folder for the page images"),
                    UseDescriptionForTitle = true,
                    InitialDirectory = dir,
                    ShowNewFolderButton = true,
                };
                if (fbd.ShowDialog(_owner) != DialogResult.OK)
                {
                    return null;
                }

                target = fbd.SelectedPath;
            }
            else
            {
                var ext = PdfExporter.Extension(format);
                using var sfd = new SaveFileDialog
                {
                    Title = L.T("Export as ") + PdfExporter.Label(format),
                    InitialDirectory = dir,
                    FileName = baseName + ext,
                    Filter = $"{PdfExporter.Label(format)} (*{ext})|*{ext}",
                    AddExtension = true,
                    OverwritePrompt = true,
                };
                if (sfd.ShowDialog(_owner) != DialogResult.OK)
                {
                    return null;
                }

                target = sfd.FileName;
            }

            // Same single-job rule as compare.run, using _export.
            _export?.Cancel();
            var cts = _export = new System.Threading.CancellationTokenSource();
            var progress = new Progress<(int Step, int Of)>(p => _bridge.Emit("exportProgress", new { step = p.Step, of = p.Of }));
            try
            {
                var files = await PdfExporter.ExportAsync(path, format, target, dpi, progress, cts.Token, null, lang);
                // Every written file is recorded so that export.show and export.open accept it.
                foreach (var f in files)
                {
                    _exported.Add(f);
                }

                // folder is the chosen folder for per-page formats, and the file's folder
                // otherwise.
                return new { files, folder = PdfExporter.PerPage(format) ? target : Path.GetDirectoryName(target) };
            }
            catch (OperationCanceledException)
            {
                return null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                throw new BridgeException(L.T("The file couldn't be written: ") + Workspace.Friendly(ex));
            }
            finally
            {
                if (ReferenceEquals(_export, cts))
                {
                    _export = null;
                }
            }
        });
        _bridge.On("export.cancel", _ => _export?.Cancel());
        // Only files this app wrote can be shown or opened from here.
        _bridge.On("export.show", c =>
        {
            var path = CallParams.Str(c, "path");
            if (!_exported.Contains(path) || !File.Exists(path))
            {
                throw new BridgeException(L.T("The file no longer exists."));
            }

            try
            {
                Process.Start("explorer.exe", "/select,\"" + path + "\"");
            }
            catch
            {
            }
        });
        _bridge.On("export.open", c =>
        {
            var path = CallParams.Str(c, "path");
            if (!_exported.Contains(path) || !File.Exists(path))
            {
                throw new BridgeException(L.T("The file no longer exists."));
            }

            try
            {
                // Unlike export.show, a failure to open the file is reported.
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch
            {
                throw new BridgeException(L.T("There's no installed program that can open this file."));
            }
        });
    }

    // Compressing a PDF ──────────────────────────────────────────────────
    private void RegisterOptimize()
    {
        _bridge.On("optimize.pick", async _ =>
        {
            using var ofd = new OpenFileDialog { Title = L.T("Select a PDF File"), Filter = L.T("PDF Documents|*.pdf") };
            // Answers null on a cancelled dialog, and otherwise the same inspection
            // optimize.inspect gives.
            return ofd.ShowDialog(_owner) == DialogResult.OK ? await InspectAsync(ofd.FileName) : null;
        });
        _bridge.On("optimize.inspect", async c => await InspectAsync(CallParams.Str(c, "path")));
        // What takes up the space in the file.
        _bridge.On("optimize.audit", async c =>
        {
            // Answers the audit rows and the total. Any failure other than a BridgeException
            // becomes one generic message.
            var path = CallParams.Str(c, "path");
            if (!File.Exists(path))
            {
                throw new BridgeException(L.T("The file no longer exists."));
            }

            try
            {
                var (rows, total) = await SpaceAudit.RunAsync(path);
                return new { rows = rows.Select(r => new { key = r.Key, label = r.Label, bytes = r.Bytes }).ToList(), total };
            }
            catch (Exception ex) when (ex is not BridgeException)
            {
                throw new BridgeException(L.T("The space in the file couldn't be analyzed."));
            }
        });
        _bridge.On("optimize.presets", _ => Presets());
        _bridge.On("optimize.savePreset", c =>
        {
            // Names are trimmed. Blank names, the built-in preset names and 'Personalizat' are
            // refused, ignoring case. A custom preset with the same name is overwritten.
            var name = CallParams.Str(c, "name").Trim();
            if (name.Length == 0)
            {
                throw new BridgeException(L.T("Enter a name."));
            }

            if (BuiltInPresets.Contains(name, StringComparer.OrdinalIgnoreCase) || name.Equals("Personalizat", StringComparison.OrdinalIgnoreCase))
            {
                throw new BridgeException(L.T("This name is used by the program's settings. Choose another name."));
            }

            var options = CallParams.Obj<OptimizeOptions>(c, "options");
            // Presets are stored as JSON text with the bridge's serializer options and saved at
            // once, not queued.
            _ws.Settings.OptimizePresets[name] = JsonSerializer.Serialize(options, Bridge.Json);
            _ws.Settings.Save();
            return Presets();
        });
        _bridge.On("optimize.deletePreset", c =>
        {
            // Removing a name that is not there changes nothing; either way the preset list is
            // sent again.
            _ws.Settings.OptimizePresets.Remove(CallParams.Str(c, "name"));
            _ws.Settings.Save();
            return Presets();
        });
        _bridge.On("optimize.run", async c =>
        {
            var path = CallParams.Str(c, "path");
            if (!File.Exists(path))
            {
                throw new BridgeException(L.T("The file no longer exists."));
            }

            var options = CallParams.Obj<OptimizeOptions>(c, "options");
            // The options are remembered as the last ones used before the run starts, so they are
            // kept even when the run fails or is cancelled.
            _ws.Settings.OptimizeLast = JsonSerializer.Serialize(options, Bridge.Json);
            _ws.Settings.Save();
            var target = PdfOptimizer.TargetFor(path);
            _optimize?.Cancel();
            // Same single-job rule as compare.run, using _optimize.
            var cts = _optimize = new System.Threading.CancellationTokenSource();
            var progress = new Progress<(string Stage, int Step, int Of)>(p => _bridge.Emit("optimizeProgress", new { stage = p.Stage, step = p.Step, of = p.Of }));
            try
            {
                // InvalidOperationException keeps its message; other failures get the text from
                // Workspace.Friendly.
                var r = await PdfOptimizer.RunAsync(path, target, options, progress, cts.Token);
                _exported.Add(r.Target);
                return new
                {
                    target = r.Target,
                    name = Path.GetFileName(r.Target),
                    before = r.Before,
                    after = r.After,
                    images = r.Images,
                    imagesChanged = r.ImagesChanged,
                    fontsUnembedded = r.FontsUnembedded,
                    duplicates = r.Duplicates,
                    notes = r.Notes,
                };
            }
            catch (OperationCanceledException)
            {
                return null;
            }
            catch (InvalidOperationException ex)
            {
                throw new BridgeException(ex.Message);
            }
            catch (Exception ex) when (ex is not BridgeException)
            {
                throw new BridgeException(L.T("The file couldn't be compressed: ") + Workspace.Friendly(ex));
            }
            finally
            {
                if (ReferenceEquals(_optimize, cts))
                {
                    _optimize = null;
                }
            }
        });
        _bridge.On("optimize.cancel", _ => _optimize?.Cancel());
    }

    // The built-in presets, the user's own and the options used last.
    private object Presets()
    {
        // Built-ins come first, then the user presets parsed from JSON. A preset that fails to
        // parse, or parses to null, is skipped. last is null when nothing was saved or it cannot
        // be read. custom lists the user names sorted, without the built-ins.
        var all = new Dictionary<string, OptimizeOptions>
        {
            ["Standard"] = OptimizeOptions.Standard,
            ["Mobil"] = OptimizeOptions.Mobile,
        };
        foreach (var (name, json) in _ws.Settings.OptimizePresets)
        {
            try
            {
                var options = JsonSerializer.Deserialize<OptimizeOptions>(json, Bridge.Json);
                if (options != null)
                {
                    all[name] = options;
                }
            }
            catch
            {
            }
        }

        OptimizeOptions? last = null;
        try
        {
            var json = _ws.Settings.OptimizeLast;
            if (json != null)
            {
                last = JsonSerializer.Deserialize<OptimizeOptions>(json, Bridge.Json);
            }
        }
        catch
        {
        }

        return new
        {
            builtIn = BuiltInPresets,
            custom = all.Keys.Except(BuiltInPresets).OrderBy(k => k).ToList(),
            options = all,
            last,
        };
    }

    // A PDF about to be compressed: size, pages, version and fonts.
    private static async Task<object> InspectAsync(string path)
    {
        if (!File.Exists(path) || !path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            throw new BridgeException(L.T("Select a PDF file."));
        }

        // All file reading runs on the thread pool. The page count is the only part whose failure
        // fails the call.
        return await Task.Run<object>(() =>
        {
            int pages;
            try
            {
                pages = PdfStamper.ReadPages(path).Pages.Count;
            }
            catch
            {
                throw new BridgeException(L.T("The PDF file can't be opened."));
            }

            var version = "";
            using (var fs = File.OpenRead(path))
            {
                // The version is read from the first 16 bytes. In '%PDF-1.7' the marker is at 0,
                // and the three characters after its dash give '1.7'. No marker, or too few bytes
                // after it, leaves the version empty.
                var head = new byte[16];
                var read = fs.Read(head, 0, head.Length);
                var text = Encoding.ASCII.GetString(head, 0, read);
                var at = text.IndexOf("%PDF-", StringComparison.Ordinal);
                if (at >= 0 && text.Length >= at + 8)
                {
                    version = text.Substring(at + 5, 3);
                }
            }

            List<object> fonts;
            try
            {
                // Fonts are grouped by name ignoring case. EmbeddedFonts lists only embedded fonts,
                // so each is embedded, and count is how many instances share the name.
                fonts = PdfOptimizer.EmbeddedFonts(path)
                    .GroupBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
                    .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                    .Select(g => (object)new { name = g.Key, embedded = true, count = g.Count() })
                    .ToList();
            }
            catch
            {
                // A failure to list the fonts gives an empty list instead of an error.
                fonts = new List<object>();
            }

            return new { path, name = Path.GetFileName(path), size = new FileInfo(path).Length, pages, version, fonts };
        });
    }

    // Options ──────────────────────────────────────────────────────────
    private void RegisterOptions()
    {
        // Applies the options form. A non-blank date format is tested by formatting today with it
        // first, so an invalid one fails before any setting changes.
        _bridge.On("options.update", c =>
        {
            var o = CallParams.Obj<OptionsDto>(c, "options");
            var s = _ws.Settings;
            if (!string.IsNullOrWhiteSpace(o.DateFormat))
            {
                try
                {
                    DateTime.Today.ToString(o.DateFormat, CultureInfo.InvariantCulture);
                }
                catch (FormatException)
                {
                    throw new BridgeException(L.T("Invalid date format (for example: dd.MM.yyyy)."));
                }
            }

            // Changes that move or redraw stamps.
            var placement = s.Position.ToString() != o.Position
                || s.MinScalePercent != o.MinScalePercent
                || s.Pages.ToString() != o.Pages
                || s.CustomPages != o.CustomPages
                || s.OneStampPerPage != o.OneStampPerPage
                || s.DateFormat != o.DateFormat;
            // placement was computed above from the old values, before these assignments.
            // Enum.Parse ignores case and throws on an unknown name. The minimum scale is clamped
            // to 25–100, so 10 becomes 25.
            s.Position = Enum.Parse<HPosition>(o.Position, true);
            s.MinScalePercent = Math.Clamp(o.MinScalePercent, 25, 100);
            s.Pages = Enum.Parse<PageMode>(o.Pages, true);
            s.CustomPages = o.CustomPages ?? "";
            s.OneStampPerPage = o.OneStampPerPage;
            // A blank date format keeps the current one.
            if (!string.IsNullOrWhiteSpace(o.DateFormat) && o.DateFormat != s.DateFormat)
            {
                // The dates already set are rewritten in the new format.
                foreach (var slot in s.Slots.Concat(_ws.Items.SelectMany(i => i.Slots)))
                {
                    // Dates that ParseDate cannot read are left as they are.
                    if (_ws.ParseDate(slot.Date) is { } date)
                    {
                        slot.Date = date.ToString(o.DateFormat, CultureInfo.InvariantCulture);
                    }
                }

                s.DateFormat = o.DateFormat;
            }

            s.SameFolder = o.SameFolder;
            s.OutputFolder = o.OutputFolder ?? "";
            // A blank suffix falls back to '_semnat'; other values are trimmed.
            s.Suffix = string.IsNullOrWhiteSpace(o.Suffix) ? "_semnat" : o.Suffix.Trim();
            // Placement changes go through OptionsChanged and return here; other changes only
            // queue a save and publish.
            if (placement)
            {
                _ws.OptionsChanged();
                return;
            }

            _ws.QueueSave();
            _pub.Schedule();
        });
        _bridge.On("options.pickFolder", _ =>
        {
            // The dialog starts in the current output folder only when it exists. Cancelling
            // answers null.
            using var fbd = new FolderBrowserDialog { Description = L.T("Folder for signed documents"), UseDescriptionForTitle = true };
            if (Directory.Exists(_ws.Settings.OutputFolder))
            {
                fbd.SelectedPath = _ws.Settings.OutputFolder;
            }

            return fbd.ShowDialog(_owner) == DialogResult.OK ? fbd.SelectedPath : null;
        });
    }

    // Stamps on the pages ─────────────────────────────────────────────
    private void RegisterPages()
    {
        // Moves a placed stamp to a new rectangle and angle. copy defaults to 0 and spread to
        // true.
        _bridge.On("stamp.move", c =>
        {
            var it = Doc(c);
            _ws.MoveStamp(it, Page(c, it), CallParams.Int(c, "slot"), CallParams.Obj<RectDto>(c, "rect").ToRect(),
                CallParams.Float(c, "angle"), CopyOf(c), CallParams.Bool(c, "spread", true));
        });
        // What a change would affect, asked before it is made.
        _bridge.On("impact.query", c =>
        {
            // Every parameter is optional here: slot defaults to -1, page and copy to 0, and the
            // date comes from iso when present, else from date, possibly null. The page is not
            // range-checked.
            var it = _ws.Find(CallParams.StrOr(c, "docId"));
            var iso = CallParams.StrOr(c, "iso");
            var date = iso != null ? _ws.FromIso(iso) : CallParams.StrOr(c, "date");
            return _ws.Impact(CallParams.Str(c, "kind"), CallParams.IntOr(c, "slot", -1), it,
                CallParams.IntOr(c, "page", 0), CallParams.IntOr(c, "copy", 0), date);
        });
        _bridge.On("stamp.placeAt", c =>
        {
            var it = Doc(c);
            _ws.PlaceAt(it, Page(c, it), CallParams.Int(c, "slot"), new PointF(CallParams.Float(c, "x"), CallParams.Float(c, "y")));
        });
        _bridge.On("page.toggleExisting", async c =>
        {
            var it = Doc(c);
            // slot is -1 when absent. The answer is whatever ToggleExistingAsync returns.
            return await _ws.ToggleExistingAsync(it, Page(c, it), CallParams.IntOr(c, "slot", -1),
                new PointF(CallParams.Float(c, "x"), CallParams.Float(c, "y")));
        });
        _bridge.On("existing.move", c =>
        {
            var it = Doc(c);
            _ws.MoveExisting(it, Page(c, it), CallParams.Int(c, "index"), CallParams.Obj<RectDto>(c, "rect").ToRect());
        });
        _bridge.On("existing.remove", c =>
        {
            var it = Doc(c);
            _ws.RemoveExisting(it, Page(c, it), CallParams.Int(c, "index"));
        });
        _bridge.On("existing.redetect", async c =>
        {
            var it = Doc(c);
            return await _ws.DetectExistingAsync(it, Page(c, it), CallParams.Int(c, "index"));
        });
        _bridge.On("existing.frame", c =>
        {
            var it = Doc(c);
            _ws.FrameExisting(it, Page(c, it), CallParams.Int(c, "index"), new SizeF(CallParams.Float(c, "w"), CallParams.Float(c, "h")));
        });
        _bridge.On("stamp.placeManual", async c =>
        {
            var it = Doc(c);
            // A placement the workspace refuses comes back as error, and copy identifies the
            // placed copy.
            var (error, copy) = await _ws.PlaceSlotAtAsync(it, CallParams.Int(c, "slot"), Page(c, it),
                new PointF(CallParams.Float(c, "x"), CallParams.Float(c, "y")));
            return new { error, copy };
        });
        // At least one step is undone or redone: a count of 0 or below is raised to 1.
        _bridge.On("doc.undo", c => _ws.Undo(Doc(c), Math.Max(1, CallParams.IntOr(c, "count", 1))));
        _bridge.On("doc.redo", c => _ws.Redo(Doc(c), Math.Max(1, CallParams.IntOr(c, "count", 1))));
        _bridge.On("stamp.normalSize", c =>
        {
            var it = Doc(c);
            _ws.NormalSize(it, Page(c, it), CallParams.Int(c, "slot"), CopyOf(c));
        });
        _bridge.On("stamp.remove", c =>
        {
            var it = Doc(c);
            _ws.RemoveFromPage(it, Page(c, it), CallParams.Int(c, "slot"), CopyOf(c));
        });
        _bridge.On("stamp.setDate", c =>
        {
            var it = Doc(c);
            _ws.SetStampDate(it, Page(c, it), CallParams.Int(c, "slot"), DateParam(c), CallParams.Bool(c, "allPages", false), CopyOf(c));
        });
        // The dates found on a page, the stamp's current date and the dates used last.
        _bridge.On("page.dates", async c =>
        {
            var it = Doc(c);
            var page = Page(c, it);
            var slot = CallParams.Int(c, "slot");
            var (found, best) = await _ws.PageDatesAsync(it, page);
            // The current date is that of the first placement of the slot on the page. Failing
            // that, it is the slot's date, or today when slot is out of range.
            var current = (it.Places.TryGetValue(page, out var list) ? list.FirstOrDefault(p => p.Slot == slot).Date : null)
                ?? (slot >= 0 && slot < it.Slots.Count ? it.Slots[slot].Date : _ws.Today());
            var last = slot >= 0 && slot < it.Slots.Count ? it.Slots[slot].LastDates : new List<string>();
            // Found dates are formatted with _snap.Date. best is sent as its index in found, or
            // null.
            return new PageDatesDto(found.Select(_snap.Date).ToList(), best != null ? found.IndexOf(best) : (int?)null,
                current, _ws.ToIso(current), last.Select(d => new LastDateDto(d, _ws.ToIso(d))).ToList());
        });
        _bridge.On("issue.keep", c =>
        {
            var it = Doc(c);
            _ws.KeepAsIs(it, Page(c, it));
        });
        _bridge.On("issues.acceptAllSmall", _ => _ws.AcceptAllSmall());
        _bridge.On("issues.resolveAllDates", c =>
            _ws.ResolveAllDates(CallParams.Str(c, "kind") == "noDate" ? IssueKind.NoDate : IssueKind.ChooseDate));
        // The stamp on the remaining pages.
        _bridge.On("rest.apply", async c =>
        {
            var it = Doc(c);
            var slot = CallParams.Int(c, "slot");
            // A slot the workspace will not use answers { error }, and nothing is applied.
            var why = _ws.WhyCannotUse(it, slot);
            if (why != null)
            {
                return new { error = why };
            }

            // filter and dateMode are parsed ignoring case and throw on unknown names. A fixedIso
            // that FromIso cannot read, or no fixedIso at all, gives today.
            var options = new RestOptions
            {
                Slot = slot,
                Filter = Enum.Parse<RestFilter>(CallParams.Str(c, "filter"), true),
                Text = CallParams.StrOr(c, "text")?.Trim() ?? "",
                Pages = CallParams.StrOr(c, "pages")?.Trim() ?? "",
                DateMode = Enum.Parse<RestDate>(CallParams.Str(c, "dateMode"), true),
                FixedDate = CallParams.StrOr(c, "fixedIso") is { } iso ? _ws.FromIso(iso) ?? _ws.Today() : _ws.Today(),
            };
            // Answers the count that ApplyRestAsync returns.
            return new { count = await _ws.ApplyRestAsync(it, options, null) };
        });
    }

    /// <summary>
    /// The copy of a stamp on a page a call targets; 0 when absent.
    /// </summary>
    private static int CopyOf(Bridge.Call c) => CallParams.IntOr(c, "copy", 0);

    // Scanning ──────────────────────────────────────────────────────────
    private static ScanSession Scans => ScanSession.Shared;

    private void RegisterScan()
    {
        // The change events are wired before the first answer, so later page changes reach the
        // interface.
        _bridge.On("scan.state", _ =>
        {
            WireScanEvents();
            return ScanState();
        });
        _bridge.On("scan.saveProfile", c =>
        {
            var profile = CallParams.Obj<ScanProfile>(c, "profile");
            // A null name is treated as empty and refused.
            profile.Name = (profile.Name ?? "").Trim();
            if (profile.Name.Length == 0)
            {
                throw new BridgeException(L.T("Enter a profile name."));
            }

            var old = CallParams.StrOr(c, "original");
            var profiles = _ws.Settings.ScanProfiles;
            // Names are unique ignoring case. The profile being renamed (original) is left out of
            // the check, so saving under its own name works.
            if (profiles.Any(x => x.Name.Equals(profile.Name, StringComparison.OrdinalIgnoreCase)
                && !x.Name.Equals(old ?? "", StringComparison.OrdinalIgnoreCase)))
            {
                throw new BridgeException(L.T("A profile with this name already exists."));
            }

            // A profile named original is replaced in place. Otherwise, or when original is
            // absent, the profile is added at the end.
            var at = old == null ? -1 : profiles.FindIndex(x => x.Name.Equals(old, StringComparison.OrdinalIgnoreCase));
            if (at >= 0)
            {
                profiles[at] = profile;
            }
            else
            {
                profiles.Add(profile);
            }

            // The saved profile becomes the default when there was none, or when the renamed
            // profile was the default.
            if (_ws.Settings.ScanProfileDefault == null || old != null && _ws.Settings.ScanProfileDefault == old)
            {
                _ws.Settings.ScanProfileDefault = profile.Name;
            }

            _ws.Settings.Save();
            return ScanState();
        });
        _bridge.On("scan.deleteProfile", c =>
        {
            var name = CallParams.Str(c, "name");
            _ws.Settings.ScanProfiles.RemoveAll(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            // When the default is deleted, the first remaining profile becomes the default, or
            // none when the list is empty.
            if (_ws.Settings.ScanProfileDefault == name)
            {
                _ws.Settings.ScanProfileDefault = _ws.Settings.ScanProfiles.FirstOrDefault()?.Name;
            }

            _ws.Settings.Save();
            return ScanState();
        });
        _bridge.On("scan.setDefault", c =>
        {
            _ws.Settings.ScanProfileDefault = CallParams.Str(c, "name");
            _ws.Settings.Save();
            return ScanState();
        });
        _bridge.On("scan.devices", async c =>
        {
            // The scanning library must be present. It answers with JSON text, which is parsed and
            // cloned so the element does not depend on the parsed document.
            RequireScanLibrary();
            try
            {
                var json = await ScanLibrary.DevicesAsync(CallParams.Str(c, "driver"), CancellationToken.None);
                return JsonDocument.Parse(json).RootElement.Clone();
            }
            catch (Exception ex) when (ex is not BridgeException)
            {
                throw new BridgeException(L.T("Couldn't search for scanners: ") + L.T(ex.Message));
            }
        });
        _bridge.On("scan.caps", async c =>
        {
            RequireScanLibrary();
            // The device object is forwarded as raw JSON; GetProperty throws when it is absent.
            var device = c.Params.GetProperty("device").GetRawText();
            try
            {
                var json = await ScanLibrary.CapsAsync(device, CancellationToken.None);
                return JsonDocument.Parse(json).RootElement.Clone();
            }
            catch (Exception ex) when (ex is not BridgeException)
            {
                throw new BridgeException(L.T("The scanner didn't respond: ") + L.T(ex.Message));
            }
        });
        _bridge.On("scan.run", async c =>
        {
            RequireScanLibrary();
            WireScanEvents();
            var profile = CallParams.Obj<ScanProfile>(c, "profile");
            // A profile without a device id is refused before the scanner is touched.
            if (profile.Device == null || profile.Device.Id.Length == 0)
            {
                throw new BridgeException(L.T("Choose a scanner."));
            }

            var request = new
            {
                device = profile.Device,
                paperSource = profile.PaperSource,
                pageWidthMm = profile.PageWidthMm,
                pageHeightMm = profile.PageHeightMm,
                dpi = profile.Dpi,
                bitDepth = profile.BitDepth,
                align = profile.Align,
                scale = profile.Scale,
                brightness = profile.Brightness,
                contrast = profile.Contrast,
                nativeUi = profile.NativeUi,
                excludeBlank = profile.ExcludeBlank,
                blankThreshold = profile.BlankThreshold,
                jpegQuality = profile.JpegQuality,
            };
            // Same single-job rule as compare.run, using _scan. The synchronization context is
            // captured here so the library's callbacks can be posted back to it whatever thread
            // they arrive on.
            _scan?.Cancel();
            var cts = _scan = new System.Threading.CancellationTokenSource();
            var ui = SynchronizationContext.Current;
            // Where the scanned pages go; -1 appends them.
            var at = CallParams.IntOr(c, "at", -1);
            try
            {
                // Each page arrives through the second callback and is added to the shared session
                // on the captured context. With an 'at' of 3, pages go to 3, 4 and 5 in order
                // because at is incremented after each one, while -1 passes null every time.
                return await ScanLibrary.ScanAsync(JsonSerializer.Serialize(request, Bridge.Json), ScanSession.Folder, _owner.Handle,
                    (page, progress) => ui?.Post(_ => _bridge.Emit("scanProgress", new { page, progress }), null),
                    (path, w, h, dpi) => ui?.Post(_ => Scans.Add(path, w, h, dpi, at < 0 ? null : at++), null),
                    cts.Token);
            }
            catch (OperationCanceledException)
            {
                return null;
            }
            catch (InvalidOperationException ex)
            {
                throw new BridgeException(ex.Message);
            }
            catch (Exception ex) when (ex is not BridgeException)
            {
                throw new BridgeException(L.T("Scanning failed: ") + L.T(ex.Message));
            }
            finally
            {
                if (ReferenceEquals(_scan, cts))
                {
                    _scan = null;
                }
            }
        });
        _bridge.On("scan.cancel", _ => _scan?.Cancel());
        _bridge.On("scan.rotate", async c =>
        {
            await Scans.RotateAsync(CallParams.Obj<string[]>(c, "ids"), CallParams.Int(c, "degrees"));
            return null;
        });
        // ids is read with ObjOr, and null is passed on when it is absent.
        _bridge.On("scan.delete", c => Scans.Delete(CallParams.ObjOr<string[]>(c, "ids")));
        _bridge.On("scan.move", c => Scans.Move(CallParams.Obj<string[]>(c, "ids"), CallParams.Int(c, "dir")));
        _bridge.On("scan.moveTo", c => Scans.MoveTo(CallParams.Obj<string[]>(c, "ids"), CallParams.Int(c, "index")));
        _bridge.On("scan.reorder", c => Scans.Reorder(CallParams.Str(c, "kind"), CallParams.ObjOr<string[]>(c, "ids")));
        _bridge.On("scan.import", async _ =>
        {
            using var ofd = new OpenFileDialog
            {
                Title = L.T("Import"),
                Multiselect = true,
                Filter = L.T("Images and PDF|*.pdf;*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.tif;*.tiff|PDF Documents|*.pdf|Images|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.tif;*.tiff"),
            };
            if (ofd.ShowDialog(_owner) != DialogResult.OK)
            {
                // Cancelling answers 0; otherwise the answer is what ImportAsync returns.
                return 0;
            }

            try
            {
                return await Scans.ImportAsync(ofd.FileNames, default);
            }
            catch (Exception ex) when (ex is not BridgeException)
            {
                throw new BridgeException(L.T("The files couldn't be imported: ") + Workspace.Friendly(ex));
            }
        });
        _bridge.On("scan.savePdf", async c =>
        {
            var ids = CallParams.ObjOr<string[]>(c, "ids");
            using var sfd = new SaveFileDialog
            {
                Title = L.T("Save PDF"),
                Filter = L.T("PDF Document|*.pdf"),
                FileName = L.T("Scan {0:yyyy-MM-dd HH-mm}.pdf", DateTime.Now),
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            };
            if (sfd.ShowDialog(_owner) != DialogResult.OK)
            {
                return null;
            }

            // A cancelled save answers null, as a cancelled dialog does.
            if (!await SaveScanPdfAsync(ids, sfd.FileName))
            {
                return null;
            }

            // The PDF is recorded as written by the app. With open, it is also opened as a
            // document and its id returned, or null when AddFiles adds none.
            _exported.Add(sfd.FileName);
            if (CallParams.Bool(c, "open", false))
            {
                var added = _ws.AddFiles(new[] { sfd.FileName });
                _pub.Schedule();
                return new { path = sfd.FileName, docId = added.FirstOrDefault()?.Id };
            }

            return new { path = sfd.FileName, docId = (string?)null };
        });
        _bridge.On("scan.saveImages", async c =>
        {
            var ids = CallParams.ObjOr<string[]>(c, "ids");
            using var sfd = new SaveFileDialog
            {
                Title = L.T("Save Images"),
                Filter = "JPEG|*.jpg|PNG|*.png|TIFF|*.tif",
                FileName = $"Scanare {DateTime.Now:yyyy-MM-dd HH-mm}",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
            };
            if (sfd.ShowDialog(_owner) != DialogResult.OK)
            {
                return null;
            }

            // FilterIndex is 1-based: the second filter is PNG, the third TIFF, and anything else
            // JPEG.
            var ext = sfd.FilterIndex switch
            {
                2 => "png",
                3 => "tif",
                _ => "jpg",
            };
            var files = await Scans.SaveImagesAsync(ids, Path.GetDirectoryName(sfd.FileName), Path.GetFileNameWithoutExtension(sfd.FileName), ext);
            foreach (var f in files)
            {
                _exported.Add(f);
            }

            return new { files, folder = Path.GetDirectoryName(sfd.FileName) };
        });
        // The scan as a PDF attached to a new message of the default mail program.
        _bridge.On("scan.email", async c =>
        {
            var ids = CallParams.ObjOr<string[]>(c, "ids");
            // The PDF goes to a Sign PDF folder in the temp directory, named with the current time
            // to the minute. A cancelled save answers false, and no mail is started.
            var dir = Path.Combine(Path.GetTempPath(), "Sign PDF");
            Directory.CreateDirectory(dir);
            var file = Path.Combine(dir, L.T("Scan {0:yyyy-MM-dd HH-mm}.pdf", DateTime.Now));
            if (!await SaveScanPdfAsync(ids, file))
            {
                return false;
            }

            var owner = _owner.Handle;
            // The result or exception of MapiMail.Send comes back through the
            // TaskCompletionSource. InvalidOperationException is shown by its message; others
            // propagate.
            var tcs = new TaskCompletionSource<bool>();
            // MAPI wants a thread of its own, in a single-threaded apartment.
            var thread = new Thread(() =>
            {
                try
                {
                    tcs.SetResult(MapiMail.Send(owner, Path.GetFileNameWithoutExtension(file), file));
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            try
            {
                return await tcs.Task;
            }
            catch (InvalidOperationException ex)
            {
                throw new BridgeException(ex.Message);
            }
        });
        _bridge.On("scan.ocrSettings", _ => OcrState());
        _bridge.On("scan.saveOcr", c =>
        {
            var settings = CallParams.Obj<ScanOcrSettings>(c, "settings");
            // Any mode other than 'fast' or 'best' is stored as 'fast'.
            if (settings.Mode is not ("fast" or "best"))
            {
                settings.Mode = "fast";
            }

            _ws.Settings.ScanOcr = settings;
            _ws.Settings.Save();
            return OcrState();
        });
        _bridge.On("scan.ocrLanguages", async _ =>
        {
            var languages = await OcrData.ListAsync(default);
            return languages.Select(l => new { code = l.Code, name = l.Name, fastSize = l.FastSize, bestSize = l.BestSize, installed = l.Installed }).ToList();
        });
        _bridge.On("scan.ocrDownload", async c =>
        {
            var codes = CallParams.Obj<string[]>(c, "codes");
            // total is used when it is a 64-bit integer, and 0 otherwise.
            var total = c.Params.TryGetProperty("total", out var t) && t.TryGetInt64(out var n) ? n : 0L;
            // Same single-job rule as compare.run, using _ocrDownload.
            _ocrDownload?.Cancel();
            var cts = _ocrDownload = new System.Threading.CancellationTokenSource();
            var ui = SynchronizationContext.Current;
            var last = 0L;
            try
            {
                await OcrData.DownloadAsync(codes, total, (done, all) =>
                {
                    // A message every 256 KB, and at the end.
                    if (done - last < 262144 && done < all)
                    {
                        return;
                    }

                    // With reports at 100,000, 300,000 and 400,000 bytes of 1,000,000, only
                    // 300,000 is sent, since 400,000 is less than 256 KB past it. A report where
                    // done equals all is always sent.
                    last = done;
                    ui?.Post(_ => _bridge.Emit("ocrDownloadProgress", new { step = done, of = all }), null);
                }, cts.Token);
                // On success the fresh OCR state is the answer. Network and file errors give one
                // message about the connection.
                return OcrState();
            }
            catch (OperationCanceledException)
            {
                return null;
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException)
            {
                throw new BridgeException(L.T("The languages couldn't be downloaded. Check your internet connection and try again."));
            }
            finally
            {
                if (ReferenceEquals(_ocrDownload, cts))
                {
                    _ocrDownload = null;
                }
            }
        });
        _bridge.On("scan.ocrCancel", _ => _ocrDownload?.Cancel());
        _bridge.On("scan.saveCancel", _ => _scanSave?.Cancel());
        _bridge.On("scan.print", c =>
        {
            try
            {
                Scans.Print(CallParams.ObjOr<string[]>(c, "ids"), _owner);
            }
            catch (InvalidOperationException ex)
            {
                throw new BridgeException(ex.Message);
            }
        });
    }

    // The scanned pages (all of them when ids is null) as a PDF, with text recognition when it is on.
    private async Task<bool> SaveScanPdfAsync(string[]? ids, string target)
    {
        // Same single-job rule as compare.run, using _scanSave; scan.saveCancel cancels it.
        var ocr = _ws.Settings.ScanOcr;
        _scanSave?.Cancel();
        var cts = _scanSave = new System.Threading.CancellationTokenSource();
        var ui = SynchronizationContext.Current;
        try
        {
            if (ocr.Enabled)
            {
                // With OCR on, a first 0-of-N event opens the progress before any page is done. N
                // is the number of ids, or every page when ids is null.
                _bridge.Emit("scanSaveProgress", new { done = 0, total = ids?.Length ?? Scans.Pages.Count, active = true });
            }

            await Scans.SavePdfAsync(ids, target, ocr,
                (done, total) => ui?.Post(_ => _bridge.Emit("scanSaveProgress", new { done, total, active = true }), null),
                cts.Token);
            // Cancellation answers false. The finally always ends with an inactive event, whether
            // the save succeeded, was cancelled or failed, and it clears _scanSave only if the
            // field still holds this save.
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (InvalidOperationException ex)
        {
            throw new BridgeException(ex.Message);
        }
        finally
        {
            if (ReferenceEquals(_scanSave, cts))
            {
                _scanSave = null;
            }

            _bridge.Emit("scanSaveProgress", new { done = 0, total = 0, active = false });
        }
    }

    /// <summary>
    /// Calls OcrData.Prepare first, then lists the languages whose files are in the fast folder and
    /// that IsInstalled accepts, sorted by name. ready needs a non-empty language setting in which
    /// every '+'-separated code is installed, so 'aaa+bbb' needs both.
    /// </summary>
    private object OcrState()
    {
        OcrData.Prepare();
        var settings = _ws.Settings.ScanOcr;
        var languages = settings.Language.Split('+', StringSplitOptions.RemoveEmptyEntries);
        var fast = Path.Combine(OcrData.Folder, "fast");
        return new
        {
            settings,
            available = ScanLibrary.OcrAvailable,
            installed = Directory.Exists(fast)
                ? Directory.GetFiles(fast, "*.traineddata")
                    .Select(f => Path.GetFileNameWithoutExtension(f))
                    .Where(OcrData.IsInstalled)
                    .Select(code => new { code, name = OcrData.NameOf(code) })
                    .OrderBy(x => x.name)
                    .ToList<object>()
                : new List<object>(),
            ready = languages.Length != 0 && languages.All(OcrData.IsInstalled),
        };
    }

    private static void RequireScanLibrary()
    {
        // Checked at the start of the calls that talk to the scanner: devices, caps and run.
        if (!ScanLibrary.Available)
        {
            throw new BridgeException(L.T("The scanning component is missing. Reinstall the program."));
        }
    }

    // Changes to the scanned pages go to the interface, on its thread.
    private void WireScanEvents()
    {
        // Attaches once. The context of the first call is captured, and every Changed event, from
        // whatever thread, posts the page list to it as scanPages; with no context captured, the
        // events are dropped.
        if (_scanWired)
        {
            return;
        }

        _scanWired = true;
        var ui = SynchronizationContext.Current;
        Scans.Changed += () => ui?.Post(_ => _bridge.Emit("scanPages", ScanPages()), null);
    }

    /// <summary>
    /// The session's pages in order, each with its id, size, dpi and version.
    /// </summary>
    private static object ScanPages() =>
        Scans.Pages.Select(p => new { id = p.Id, width = p.Width, height = p.Height, dpi = p.Dpi, version = p.Version }).ToList();

    private object ScanState() => new
    {
        available = ScanLibrary.Available,
        profiles = _ws.Settings.ScanProfiles,
        defaultProfile = _ws.Settings.ScanProfileDefault,
        pages = ScanPages(),
    };

    // Stamp slots ──────────────────────────────────────────────────────
    private void RegisterSlots()
    {
        _bridge.On("slots.setEnabled", c =>
        {
            // The document is the one named by docId, else the current one, and with neither the
            // call fails. A refusal from SetAuto answers { error }; success answers null.
            var it = _ws.Find(CallParams.StrOr(c, "docId")) ?? Cur ?? throw new BridgeException(L.T("Open a document."));
            var why = _ws.SetAuto(it, SlotIndex(c), CallParams.Bool(c, "enabled", false));
            return why == null ? null : new { error = why };
        });
        // Unlike setEnabled, most slot calls work on Cur and check the index against its slots.
        _bridge.On("slots.setDate", c => _ws.SetSlotDate(Cur, SlotIndex(c), DateParam(c)));
        _bridge.On("slots.rename", c => _ws.Rename(SlotIndex(c), CallParams.Str(c, "name")));
        _bridge.On("slots.duplicate", c => _ws.Duplicate(SlotIndex(c)));
        _bridge.On("slots.applyAllPages", async c =>
        {
            var (count, error) = await _ws.ApplyAllPagesAsync(Doc(c), CallParams.Int(c, "slot"));
            return new { count, error };
        });
        _bridge.On("slots.removeAllPages", c => _ws.RemoveSlotFromAllPages(Doc(c), CallParams.Int(c, "slot")));
        _bridge.On("slots.moveTo", c => _ws.MoveSlotTo(SlotIndex(c), CallParams.Int(c, "to")));
        _bridge.On("slots.remove", c => _ws.RemoveSlot(SlotIndex(c), false));
        _bridge.On("slots.setRule", c =>
        {
            // Kind is parsed ignoring case, and text and pages are trimmed. Each kind checks its
            // own input: Text needs text, Pages a page list, and Logo an existing image file.
            var dto = CallParams.Obj<RuleDto>(c, "rule");
            var rule = new PlacementRule
            {
                Kind = Enum.Parse<RuleKind>(dto.Kind, true),
                Text = dto.Text?.Trim() ?? "",
                Pages = dto.Pages?.Trim() ?? "",
                LogoPath = dto.LogoPath ?? "",
            };
            if (rule.Kind == RuleKind.Text && rule.Text.Length == 0)
            {
                throw new BridgeException(L.T("Enter the text to search for."));
            }

            if (rule.Kind == RuleKind.Pages && rule.Pages.Length == 0)
            {
                throw new BridgeException(L.T("Enter the pages (for example: 1-3, 5, l)."));
            }

            if (rule.Kind == RuleKind.Logo && !File.Exists(rule.LogoPath))
            {
                throw new BridgeException(L.T("Select the logo image."));
            }

            _ws.SetRule(Cur, SlotIndex(c), rule, CallParams.Bool(c, "dateFromPage", false));
        });
        _bridge.On("slots.setPlacement", c =>
        {
            // An empty format passes unchecked; any other is first tried on today's date. The
            // minimum scale is clamped to 25–100.
            var format = CallParams.StrOr(c, "dateFormat")?.Trim() ?? "";
            if (format.Length > 0)
            {
                try
                {
                    DateTime.Today.ToString(format, CultureInfo.InvariantCulture);
                }
                catch (FormatException)
                {
                    throw new BridgeException(L.T("Invalid date format (for example: dd.MM.yyyy)."));
                }
            }

            _ws.SetPlacement(Cur, SlotIndex(c), Enum.Parse<HPosition>(CallParams.Str(c, "position"), true),
                Math.Clamp(CallParams.Int(c, "minScalePercent"), 25, 100), CallParams.Bool(c, "alone", false),
                format, CallParams.Bool(c, "showPageDates", false));
        });
        _bridge.On("slots.setShowPageDatesAuto", c => _ws.SetShowPageDatesAuto(Cur, SlotIndex(c), CallParams.Bool(c, "on", false)));
        _bridge.On("slots.setShowLastDates", c => _ws.SetShowLastDates(Cur, SlotIndex(c), CallParams.Bool(c, "on", true)));
        _bridge.On("slots.setMarkExisting", c => _ws.SetMarkExisting(Cur, SlotIndex(c), CallParams.Bool(c, "on", true), CallParams.IntOr(c, "argb", 0)));
        _bridge.On("slots.setScale", c => _ws.SetScale(Cur, SlotIndex(c), CallParams.Int(c, "percent")));
        _bridge.On("slots.setBackground", c => _ws.SetBackground(Cur, SlotIndex(c), CallParams.IntOr(c, "argb", 0)));
        _bridge.On("slots.pickLogo", _ =>
        {
            using var ofd = new OpenFileDialog { Filter = L.T("Images|*.png;*.jpg;*.jpeg;*.bmp"), Title = L.T("Select Logo") };
            // A cancelled dialog answers null; otherwise the answer is what ImportLogo returns.
            return ofd.ShowDialog(_owner) == DialogResult.OK ? Workspace.ImportLogo(ofd.FileName) : null;
        });
        _bridge.On("slots.add", _ => _ws.AddSlot());
        _bridge.On("slots.discardNew", c => _ws.RemoveSlot(SlotIndex(c), true));
    }

    // Converting files to PDF ─────────────────────────────────────────
    private void RegisterToPdf()
    {
        // Converts the picked files and opens those created; ids is null when nothing was created.
        _bridge.On("topdf.create", async _ =>
        {
            using var ofd = new OpenFileDialog
            {
                Title = L.T("Select Files for PDF"),
                Filter = ToPdf.Filter,
                Multiselect = true,
            };
            if (ofd.ShowDialog(_owner) != DialogResult.OK)
            {
                return null;
            }

            var (created, errors) = await ConvertToPdfAsync(ofd.FileNames);
            var ids = created.Count > 0 ? await AddAsync(created) : null;
            return new { created, errors, ids };
        });
    }

    // The images picked make one PDF together; every other file makes its own.
    private async Task<(List<string> created, List<string> errors)> ConvertToPdfAsync(IEnumerable<string> picked)
    {
        // Unsupported files are dropped first, and when none remain the call fails. total counts
        // one job for all the images plus one per other file, so three images and two documents
        // give 3.
        var files = picked.Where(f => ToPdf.KindOf(f) != ToPdfKind.None).ToList();
        if (files.Count == 0)
        {
            throw new BridgeException(L.T("The selected files can't be converted to PDF."));
        }

        var created = new List<string>();
        var errors = new List<string>();
        var images = files.Where(f => ToPdf.KindOf(f) == ToPdfKind.Image).ToList();
        var others = files.Where(f => ToPdf.KindOf(f) != ToPdfKind.Image).ToList();
        var total = others.Count + (images.Count > 0 ? 1 : 0);
        var done = 0;

        void Report(string name) => _bridge.Emit("toPdfProgress", new { done, total, name });

        if (images.Count > 0)
        {
            Report(Path.GetFileName(images[0]));
            // All images go into one PDF in the folder of the first image, named after it, and a
            // failure is reported under that first name.
            var target = ToPdf.FreePath(Path.GetDirectoryName(images[0])!, Path.GetFileNameWithoutExtension(images[0]));
            try
            {
                await Task.Run(() => ToPdf.Images(images, target, default));
                created.Add(target);
            }
            catch (Exception ex)
            {
                errors.Add(Path.GetFileName(images[0]) + ": " + Why(ex));
            }

            done++;
        }

        foreach (var f in others)
        {
            Report(Path.GetFileName(f));
            var kind = ToPdf.KindOf(f);
            var target = ToPdf.FreePath(Path.GetDirectoryName(f)!, Path.GetFileNameWithoutExtension(f));
            try
            {
                // Word and PowerPoint files fail with ToPdf.NoOffice's message when HasOffice
                // reports that Office is missing; other kinds go straight to their converter.
                if ((kind is ToPdfKind.Word or ToPdfKind.PowerPoint) && !ToPdf.HasOffice(kind))
                {
                    throw new InvalidOperationException(ToPdf.NoOffice(kind));
                }

                if (kind == ToPdfKind.Text)
                {
                    await Task.Run(() => ToPdf.Text(f, target));
                }
                else if (kind == ToPdfKind.Word)
                {
                    await ToPdf.WordAsync(f, target, default);
                }
                else
                {
                    await ToPdf.PowerPointAsync(f, target, default);
                }

                // A converter that returns without writing the target counts as a failure.
                if (!File.Exists(target))
                {
                    throw new IOException(L.T("The PDF wasn't created."));
                }

                created.Add(target);
            }
            catch (Exception ex)
            {
                // An empty file left behind by a failed conversion goes.
                try
                {
                    if (File.Exists(target) && new FileInfo(target).Length == 0)
                    {
                        File.Delete(target);
                    }
                }
                catch
                {
                }

                // Why turns the exception into words. The file-in-use case tests the low 16 bits
                // of HResult for 32 or 33, the Win32 sharing and lock violations, and comes before
                // FileNotFoundException and the plain IOException case, in that order.
                errors.Add(Path.GetFileName(f) + ": " + Why(ex));
            }

            done++;
        }

        // A last event, with done equal to total and an empty name, ends the progress.
        _bridge.Emit("toPdfProgress", new { done, total, name = "" });
        return (created, errors);
    }

    // Why a conversion failed, in words for the user.
    private static string Why(Exception ex) => ex switch
    {
        InvalidOperationException e when e.Message.StartsWith("Pentru ") => e.Message,
        UnauthorizedAccessException => L.T("can't write to the file's folder."),
        IOException e when (e.HResult & 0xFFFF) is 32 or 33 => L.T("the file is open in another program. Close it and try again."),
        FileNotFoundException => L.T("the file no longer exists."),
        IOException e => e.Message,
        COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException => L.T("Office couldn't open the file (it may be password-protected or damaged)."),
        OutOfMemoryException or ArgumentException => L.T("the image can't be read."),
        _ => ex.Message,
    };

    // Updates ──────────────────────────────────────────────────────────
    private void RegisterUpdate()
    {
        // update.get answers the current UpdateDto, while update.check waits for CheckAsync and
        // then answers it.
        _bridge.On("update.get", _ => Update(_update));
        _bridge.On("update.check", async _ =>
        {
            await _update.CheckAsync();
            return Update(_update);
        });
        _bridge.On("update.install", async _ =>
        {
            // Installing is refused while the workspace is busy.
            if (_ws.Busy)
            {
                throw new BridgeException(L.T("The update can start after saving finishes."));
            }

            await _update.InstallAsync();
            return null;
        });
    }

    /// <summary>
    /// Without a known latest release, version and date are null, notes are empty and size is 0.
    /// </summary>
    public static UpdateDto Update(UpdateService u) =>
        new(UpdateService.Current, u.Latest?.Version, u.Required, u.Latest?.Notes ?? Array.Empty<string>(),
            u.Latest?.Size ?? 0L, u.Latest?.Date, u.Downloading, u.Progress, u.Error);

    /// <summary>
    /// Anchored at both ends. It allows only /v1/cloud or /v1/notifications, optionally followed by
    /// letters, digits, '_', '-' and '/', and at most one ending of a dot and a name.
    /// </summary>
    private static readonly Regex CloudPath = new(@"^/v1/(cloud|notifications)(/[A-Za-z0-9_\-/]*(\.[A-Za-z0-9_\-]+)?)?$", RegexOptions.Compiled);

    /// <summary>
    /// Names of the presets that Presets() builds in. savePreset refuses them, and custom leaves
    /// them out.
    /// </summary>
    private static readonly string[] BuiltInPresets = { "Standard", "Mobil" };
}
