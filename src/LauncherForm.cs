/*
 * Runs the launcher's single window. It lays the interface out at a fixed 1060×640 design size,
 * paints a cached backdrop behind it and fills a news panel with two tabs. On Shown it loads the
 * official news and runs the update check at the same time. The check looks for a new launcher
 * first, unless the launcher was restored, and then updates the game client. Play is enabled only
 * when the updater reports the client ready. The `updating` flag and the `closing` token tie the
 * update check and the close handler together: a close during an update is turned into a
 * cancellation.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using SyraTra.Platform;

namespace SyraTra.Launcher;

internal sealed class LauncherForm : Form
{
	private static readonly Color Ink = Color.FromArgb(21, 20, 18);
	private static readonly Color Surface = Color.FromArgb(30, 28, 24);
	private static readonly Color Paper = Color.FromArgb(250, 240, 219);
	private static readonly Color Muted = Color.FromArgb(194, 179, 156);
	private static readonly Color Gold = Color.FromArgb(238, 185, 110);
	private static readonly Color Border = Color.FromArgb(103, 83, 60);
	private static readonly CultureInfo Portuguese = CultureInfo.GetCultureInfo("pt-BR");
	/// <summary>
	/// Standard Win32 message ids (WM_SYSCOLORCHANGE, WM_SETTINGCHANGE, WM_THEMECHANGED). WndProc
	/// reacts to them by re-applying the title bar theme.
	/// </summary>
	private const int SystemColorChange = 0x0015;
	private const int SettingChange = 0x001A;
	private const int ThemeChanged = 0x031A;

	private readonly ClientUpdater updater;
	private readonly LauncherSelfUpdater selfUpdater;
	private readonly Image cover;
	private readonly Image sentinel;
	private readonly WindowsTitleBarTheme titleBarTheme = new();
	private readonly Label status;
	private readonly Panel progress;
	private readonly Button play;
	private readonly Button retry;
	private readonly Panel newsRows;
	private readonly Button newsTab;
	private readonly Button updatesTab;
	/// <summary>
	/// Cancelled on every close attempt and read by both the news load and the update check.
	/// CheckForUpdatesAsync swaps in a fresh source if a refused close left it cancelled.
	/// </summary>
	private CancellationTokenSource closing = new();
	/// <summary>
	/// Starts from the built-in list, so the tabs have content at once. LoadNewsAsync replaces it
	/// only when the official read returns a list.
	/// </summary>
	private IReadOnlyList<NewsItem> news = LauncherNews.ReadBuiltIn();
	private string newsCategory = "news";
	private Bitmap? background;
	/// <summary>
	/// Percent read by the progress bar's Paint handler; SetProgress writes it and repaints.
	/// </summary>
	private int progressValue;
	/// <summary>
	/// True from the start of a check until its finally block. It blocks a second check from
	/// starting and makes OnFormClosing refuse to close.
	/// </summary>
	private bool updating;

	internal LauncherForm(ClientUpdater updater, LauncherSelfUpdater selfUpdater, bool restored)
	{
		this.updater = updater;
		this.selfUpdater = selfUpdater;
		// Kept for the form's lifetime for backdrop rendering and released in Dispose.
		cover = ReadImage("SyraTra.Cover.jpg");
		sentinel = ReadImage("SyraTra.Sentinel.png");
		Text = "SyraTra — Vale das Cinzas";
		StartPosition = FormStartPosition.CenterScreen;
		ClientSize = new Size(1060, 640);
		FormBorderStyle = FormBorderStyle.FixedSingle;
		MaximizeBox = false;
		// All bounds below are in design pixels. Dpi scaling enlarges the controls, and
		// RenderBackdrop and ShowNews rescale their own drawing from the same 1060×640 and
		// 289-wide design sizes.
		AutoScaleMode = AutoScaleMode.Dpi;
		Font = new Font("Segoe UI", 10f);
		BackColor = Ink;
		ForeColor = Paper;
		DoubleBuffered = true;

		var header = new Panel { Bounds = new Rectangle(0, 0, 1060, 55), BackColor = Ink };
		header.Controls.Add(TextLabel("SyraTra", new Rectangle(28, 1, 320, 53), 17f, Paper, serif: true));
		header.Controls.Add(OfficialLink("Criar conta ↗", new Rectangle(815, 0, 106, 55), "/criar-conta/"));
		header.Controls.Add(OfficialLink("Site oficial ↗", new Rectangle(931, 0, 106, 55), "/"));
		Controls.Add(header);

		Controls.Add(TextLabel("TEMPORADA 1", new Rectangle(34, 144, 246, 32), 12f, Gold, emphasis: true));
		Controls.Add(TextLabel("Vale das\nCinzas", new Rectangle(30, 179, 330, 158), 49f, Paper, serif: true));
		Controls.Add(TextLabel("Na estrada da vila, uma lanterna azul marca o começo da sua jornada.", new Rectangle(36, 346, 267, 57), 12f, Paper));
		Controls.Add(OfficialLink("Conheça a temporada ↗", new Rectangle(36, 417, 236, 36), "/#temporada"));

		var panel = new Panel { Bounds = new Rectangle(710, 81, 322, 430), BackColor = Surface };
		panel.Controls.Add(new Panel { Location = new Point(0, 0), Size = new Size(322, 2), BackColor = Border });
		newsTab = ActionButton("Notícias", new Rectangle(16, 16, 136, 39));
		updatesTab = ActionButton("Atualizações", new Rectangle(164, 16, 141, 39));
		newsTab.Click += (_, _) => ShowNews("news");
		updatesTab.Click += (_, _) => ShowNews("update");
		panel.Controls.Add(newsTab);
		panel.Controls.Add(updatesTab);
		newsRows = new Panel { Bounds = new Rectangle(16, 71, 289, 302), BackColor = Surface };
		panel.Controls.Add(newsRows);
		panel.Controls.Add(OfficialLink("Todas as novidades ↗", new Rectangle(16, 381, 283, 31), "/novidades/"));
		Controls.Add(panel);
		// newsRows must exist before this first fill, which shows the built-in items.
		ShowNews(newsCategory);

		var footer = new Panel { Bounds = new Rectangle(0, 549, 1060, 91), BackColor = Ink };
		footer.Controls.Add(new Panel { Bounds = new Rectangle(0, 0, 1060, 1), BackColor = Border });
		status = TextLabel("Verificando atualizações…", new Rectangle(32, 15, 581, 35), 10f, Paper);
		footer.Controls.Add(status);
		progress = new Panel { Bounds = new Rectangle(32, 58, 572, 5), BackColor = Border };
		progress.Paint += (_, e) =>
		{
			using var brush = new SolidBrush(Gold);
			// Fill width is proportional to the percent: on the 572-pixel design bar, 50 fills 286
			// pixels.
			e.Graphics.FillRectangle(brush, 0, 0, progress.ClientSize.Width * progressValue / 100, progress.ClientSize.Height);
		};
		footer.Controls.Add(progress);
		retry = ActionButton("Verificar", new Rectangle(623, 24, 174, 45));
		retry.AccessibleName = "Verificar atualizações";
		// A manual check always includes the launcher self-update.
		retry.Click += async (_, _) => await CheckForUpdatesAsync(/*checkLauncher*/ true);
		play = ActionButton("Jogar", new Rectangle(815, 19, 213, 54), primary: true);
		play.Enabled = false;
		play.Click += (_, _) => StartGame();
		footer.Controls.Add(retry);
		footer.Controls.Add(play);
		Controls.Add(footer);
		AcceptButton = play;
		// Both tasks run on the UI thread, so their status and news updates need no marshalling. A
		// restored launcher skips its own update check.
		Shown += async (_, _) => await Task.WhenAll(LoadNewsAsync(), CheckForUpdatesAsync(!restored));
	}

	protected override void OnHandleCreated(EventArgs e)
	{
		base.OnHandleCreated(e);
		titleBarTheme.ResetWindow();
		titleBarTheme.FollowWindows(Handle);
	}

	protected override void WndProc(ref Message message)
	{
		// The message is handled normally first; the theme is then re-synced when Windows colours,
		// settings or theme change.
		base.WndProc(ref message);
		if (message.Msg is SystemColorChange or SettingChange or ThemeChanged)
			titleBarTheme.FollowWindows(message.HWnd);
	}

	protected override void OnPaintBackground(PaintEventArgs e)
	{
		// On the first paint the background is null, so the comparison is true and the bitmap is
		// built. After that it is rebuilt only when the client size changes.
		if (background?.Size != ClientSize)
		{
			background?.Dispose();
			background = RenderBackdrop(ClientSize);
		}

		e.Graphics.DrawImageUnscaled(background!, 0, 0);
	}

	private Bitmap RenderBackdrop(Size size)
	{
		// Math.Max keeps a zero-size client area from producing an invalid zero-dimension Bitmap.
		var bitmap = new Bitmap(Math.Max(1, size.Width), Math.Max(1, size.Height));
		using var graphics = Graphics.FromImage(bitmap);
		// Maps design coordinates onto the real size: a 1590×960 client gives a scale of 1.5 on
		// both axes.
		graphics.ScaleTransform(size.Width / 1060f, size.Height / 640f);
		graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
		graphics.Clear(Ink);
		var artBounds = new Rectangle(0, 0, 1060, 549);
		// Crops the cover to the 1060:549 art aspect. For a 1920-wide cover, sourceHeight ≈ 994.4,
		// and 52% of the leftover height is skipped at the top.
		var sourceHeight = cover.Width * artBounds.Height / (float)artBounds.Width;
		graphics.DrawImage(cover, artBounds, 0f, (cover.Height - sourceHeight) * 0.52f, cover.Width, sourceHeight, GraphicsUnit.Pixel);
		// Darkens the left 460 pixels, from alpha 226 down to transparent, so the title text stays
		// readable over the art.
		using var art = new System.Drawing.Drawing2D.LinearGradientBrush(new Rectangle(0, 0, 460, 549), Color.FromArgb(226, Ink), Color.FromArgb(0, Ink), System.Drawing.Drawing2D.LinearGradientMode.Horizontal);
		graphics.FillRectangle(art, 0, 0, 460, 549);

		const int sentinelHeight = 554;
		// The height is fixed and the width keeps the image's aspect. It is drawn after the left
		// gradient, so it is not dimmed by it, but before the bottom fade.
		graphics.DrawImage(sentinel, new Rectangle(320, 59, sentinelHeight * sentinel.Width / sentinel.Height, sentinelHeight));

		// Transparent down to 81% of the art height (about 445 pixels), then blends into solid Ink
		// at 549, where the footer begins.
		using var fade = new System.Drawing.Drawing2D.LinearGradientBrush(artBounds, Color.FromArgb(0, Ink), Ink, System.Drawing.Drawing2D.LinearGradientMode.Vertical)
		{
			InterpolationColors = new System.Drawing.Drawing2D.ColorBlend
			{
				Colors = [Color.FromArgb(0, Ink), Color.FromArgb(0, Ink), Ink],
				Positions = [0f, .81f, 1f]
			}
		};
		graphics.FillRectangle(fade, artBounds);
		return bitmap;
	}

	private async Task LoadNewsAsync()
	{
		var officialNews = await LauncherNews.ReadOfficialAsync(closing.Token);
		// On null, the built-in list stays. After a close has started, the result is dropped
		// instead of rebuilding controls.
		if (officialNews is null || closing.IsCancellationRequested) return;
		news = officialNews;
		ShowNews(newsCategory);
	}

	private void ShowNews(string category)
	{
		newsCategory = category;
		newsTab.BackColor = category == "news" ? Border : Ink;
		updatesTab.BackColor = category == "update" ? Border : Ink;
		while (newsRows.Controls.Count > 0) newsRows.Controls[0].Dispose();
		var offset = 0;
		// newsRows has already been DPI-scaled, so its width against the 289 design width gives
		// the factor; at 150% it is 433/289 ≈ 1.5.
		var scale = newsRows.ClientSize.Width / 289f;
		// At most three items of the category, in list order; an empty category leaves the panel
		// blank.
		foreach (var item in news.Where(item => item.Category == category).Take(3))
		{
			var row = new Panel { Bounds = new Rectangle(0, 0, 289, 96), BackColor = Surface };
			// The trailing period that an abbreviated month name may carry is trimmed, then the
			// text is uppercased in pt-BR.
			row.Controls.Add(TextLabel(item.Date.ToString("dd MMM", Portuguese).TrimEnd('.').ToUpper(Portuguese), new Rectangle(0, 0, 289, 19), 9f, Gold, emphasis: true));
			var title = new LinkLabel
			{
				Bounds = new Rectangle(0, 19, 289, 26),
				Text = item.Title,
				LinkColor = Paper,
				ActiveLinkColor = Gold,
				VisitedLinkColor = Paper,
				LinkBehavior = LinkBehavior.HoverUnderline,
				Font = new Font("Segoe UI", 11f, FontStyle.Bold),
				AutoEllipsis = true
			};
			title.LinkClicked += (_, _) => OpenLink(item.Link);
			row.Controls.Add(title);
			row.Controls.Add(TextLabel(item.Summary, new Rectangle(0, 42, 289, 38), 10f, Muted));
			row.Controls.Add(new Panel { Bounds = new Rectangle(0, 88, 289, 1), BackColor = Border });
			if (scale != 1f) row.Scale(new SizeF(scale, scale));
			// Rows are spaced 100 design pixels apart (96 tall plus a gap), so at a scale of 1.5
			// the third row sits at 300.
			row.Top = (int)(offset * scale);
			newsRows.Controls.Add(row);
			offset += 100;
		}
	}

	protected override void OnFormClosing(FormClosingEventArgs e)
	{
		base.OnFormClosing(e);
		// Cancelled even when the close goes ahead, so a pending news load stops touching the
		// form.
		closing.Cancel();
		// While an update runs, closing is refused and only the token is cancelled. The window
		// stays open until the user closes it again after the update stops, or checks again.
		if (!updating) return;
		e.Cancel = true;
		status.Text = "Cancelando a atualização…";
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing)
		{
			closing.Dispose();
			background?.Dispose();
			cover.Dispose();
			sentinel.Dispose();
		}

		base.Dispose(disposing);
	}

	private async Task CheckForUpdatesAsync(bool checkLauncher = true)
	{
		// Shown and the retry button can both start a check, so a check already in progress wins.
		if (updating) return;
		// A close refused during an earlier check left the token cancelled; the window is still
		// open, so this check gets a new one.
		if (closing.IsCancellationRequested) closing = new();
		updating = true;
		retry.Enabled = false;
		play.Enabled = false;
		SetProgress(0);
		var handler = new Progress<UpdateProgress>(update =>
		{
			// Progress<T> posts to the UI context captured here. Reports arriving after the check
			// ends or after a close would otherwise overwrite the final status.
			if (!updating || closing.IsCancellationRequested) return;
			status.Text = update.Message;
			// A report without a percent shows an empty bar.
			SetProgress(update.Percent ?? 0);
		});
		try
		{
			if (checkLauncher)
			{
				status.Text = "Procurando nova versão do launcher…";
				SetProgress(0);
				// True means the worker is replacing the launcher and waits for it to exit. The
				// close is posted so that it runs once the finally block has cleared updating, which
				// OnFormClosing would refuse; the game check is skipped.
				if (await selfUpdater.PrepareUpdateAsync(handler, closing.Token)) { BeginInvoke(new Action(Close)); return; }
			}
			// The updater's returned message becomes the status, and Play follows its IsReady.
			status.Text = await updater.UpdateAsync(handler, closing.Token);
			play.Enabled = updater.IsReady;
			retry.Enabled = true;
		}
		catch (OperationCanceledException)
		{
			status.Text = "A atualização foi cancelada.";
			retry.Enabled = true;
		}
		catch (Exception exception) when (exception is TaskCanceledException or IOException or HttpRequestException or InvalidOperationException or NotSupportedException or TimeoutException or UnauthorizedAccessException)
		{
			status.Text = $"Falha na atualização: {exception.Message}";
			Trace.TraceError(exception.ToString());
			retry.Enabled = true;
		}
		finally
		{
			// Runs on every path, including the early return after posting Close, so the posted
			// Close is not refused.
			updating = false;
		}
	}

	private void SetProgress(int percent)
	{
		progressValue = percent;
		progress.Invalidate();
	}

	private void StartGame()
	{
		try
		{
			// On failure Play stays enabled, so the user can simply click again.
			updater.Play();
			status.Text = "Abrindo o jogo…";
		}
		catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
		{
			status.Text = "Não foi possível abrir o jogo. Tente novamente.";
			Trace.TraceError(exception.ToString());
		}
	}

	private void OpenLink(Uri url)
	{
		try
		{
			// Shell execution opens the URL in the default handler. The returned process object is
			// only disposed and never waited on.
			using var _ = Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true });
		}
		catch (Win32Exception exception)
		{
			status.Text = "Não foi possível abrir o navegador.";
			Trace.TraceError(exception.ToString());
		}
	}

	private LinkLabel OfficialLink(string text, Rectangle bounds, string path)
	{
		var link = new LinkLabel
		{
			Text = text,
			Bounds = bounds,
			TextAlign = ContentAlignment.MiddleLeft,
			BackColor = Color.Transparent,
			LinkColor = Gold,
			ActiveLinkColor = Paper,
			VisitedLinkColor = Gold,
			LinkBehavior = LinkBehavior.HoverUnderline
		};
		// The URI is built at click time. A path starting with "/" resolves from the root of
		// LauncherNews.Site, and "/#temporada" becomes the root plus a fragment.
		link.LinkClicked += (_, _) => OpenLink(new Uri(LauncherNews.Site, path));
		return link;
	}

	private static Image ReadImage(string resource)
	{
		// A GDI+ image made from a stream needs that stream to stay open. Copying it into a new
		// Bitmap lets both the stream and the source image be disposed here.
		using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource)!;
		using var image = Image.FromStream(stream);
		return new Bitmap(image);
	}

	/// <summary>
	/// A transparent background lets the painted backdrop show through. Georgia is used only for
	/// serif headings.
	/// </summary>
	private static Label TextLabel(string text, Rectangle bounds, float size, Color color, bool emphasis = false, bool serif = false) => new()
	{
		Text = text,
		Bounds = bounds,
		TextAlign = ContentAlignment.MiddleLeft,
		BackColor = Color.Transparent,
		Font = new Font(serif ? "Georgia" : "Segoe UI", size, emphasis ? FontStyle.Bold : FontStyle.Regular),
		ForeColor = color
	};

	/// <summary>
	/// The primary style (gold fill, dark text, larger font) is used only for Play; other buttons
	/// get the dark fill and a border.
	/// </summary>
	private static Button ActionButton(string text, Rectangle bounds, bool primary = false)
	{
		var button = new Button
		{
			Text = text,
			Bounds = bounds,
			FlatStyle = FlatStyle.Flat,
			UseVisualStyleBackColor = false,
			BackColor = primary ? Gold : Ink,
			ForeColor = primary ? Ink : Paper,
			Font = new Font("Segoe UI", primary ? 15 : 10, FontStyle.Bold),
			Cursor = Cursors.Hand
		};
		button.FlatAppearance.BorderColor = primary ? Gold : Border;
		button.FlatAppearance.MouseOverBackColor = primary ? Color.FromArgb(255, 202, 129) : Border;
		return button;
	}
}
