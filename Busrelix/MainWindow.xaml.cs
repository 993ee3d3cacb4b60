/*
 * Main window of a serial M-Bus tool. It lists meters from live scans, demo frames or imported
 * captures in one grid, and shows the records of the selected meter in a second grid. Connect,
 * scan, read, write and poll actions all go through Run, which holds the shared busy flag and a
 * cancellation source. ApplyState then recomputes every control's enabled state from busy, client,
 * demo, offline and the current selections. Scan callbacks feed Add, which merges meters by Key on
 * the UI thread, and each selection change rebuilds the record list from the chosen meter's
 * readout.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using ObleVo.Busrelix;

namespace Busrelix;

public partial class MainWindow: Window
{
	/// <summary>
	/// Native call used once, in the SourceInitialized handler; the last argument is the byte size
	/// of the int passed by reference.
	/// </summary>
	[DllImport("dwmapi.dll")]
	static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);
	/// <summary>
	/// Grid row over a DiscoveredMeter. Medium is translated each time it is read, so rows are
	/// recreated after a language change to show new text.
	/// </summary>
	public sealed record MeterRow(DiscoveredMeter Source)
	{
		public string Id => Source.Id;
		public string Primary => Source.Primary;
		public string Secondary => Source.Secondary;
		public string Manufacturer => Source.Manufacturer;
		public string Medium => L.T(Source.Medium);
		public int Baud => Source.Baud;
		public int Points => Source.Points;
		public override string ToString() => $"{Id} · {Manufacturer} · {Primary}";
	}

	/// <summary>
	/// Grid row over one MeterRecord; Name and FunctionText go through L.T on every read, like
	/// MeterRow.Medium.
	/// </summary>
	public sealed record RecordRow(MeterRecord Source)
	{
		public int Index => Source.Index;
		public string Name => L.T(Source.Name);
		public string Value => Source.Value;
		public string Unit => Source.Unit;
		public string FunctionText => L.T(Source.FunctionText);
		public ulong Storage => Source.Storage;
		public ulong Tariff => Source.Tariff;
		public string HeaderHex => Source.HeaderHex;
		public string RawHex => Source.RawHex;
		public override string ToString() => $"{Name}: {Value} {Unit}";
	}
	/// <summary>
	/// Bound to MetersGrid; replacing an element with a new row is how a reread meter reaches the
	/// grid.
	/// </summary>
	readonly System.Collections.ObjectModel.ObservableCollection<MeterRow> meters = [];
	readonly System.Collections.ObjectModel.ObservableCollection<RecordRow> points = [];
	/// <summary>
	/// Timestamped log lines, capped at 1500 by Log and written out as they stand by SaveLog.
	/// </summary>
	readonly List<string> log = [];
	/// <summary>
	/// Fires on the UI thread; PollChanged sets its interval to between 15 and 3600 seconds.
	/// </summary>
	readonly System.Windows.Threading.DispatcherTimer poll = new();
	IReadOnlyList<PortInfo> portItems = [];
	IReadOnlyList<UsbProblem> usbProblems = [];
	/// <summary>
	/// Null when disconnected, and also in demo and offline modes, which only show data.
	/// </summary>
	MbusClient? client;
	ConnectionSettings? settings;
	/// <summary>
	/// Exists only while Run is executing; StopClick and WindowClosing cancel it.
	/// </summary>
	CancellationTokenSource? operation;
	bool busy, demo, offline, initialized, closing;
	MeterRow? Selected => MetersGrid.SelectedItem as MeterRow;
	RecordRow? SelectedPoint => RecordsGrid.SelectedItem as RecordRow;

	public MainWindow()
	{
		InitializeComponent();
		Width = Math.Min(1440, SystemParameters.WorkArea.Width);
		Height = Math.Min(920, SystemParameters.WorkArea.Height);
		MetersGrid.ItemsSource = meters;
		RecordsGrid.ItemsSource = points;
		BaudBox.ItemsSource = ConnectionSettings.BaudRates;
		BaudBox.SelectedItem = 2400;
		LanguageBox.ItemsSource = L.Languages;
		LanguageBox.SelectedItem = L.Languages.First(x => x.Code == L.Language);
		// Set after the combo boxes are filled, so the SelectionChanged handlers raised by those
		// assignments return early; LanguageChanged therefore does not save the startup language
		// back.
		initialized = true;
		ApplyHeaders();
		SourceInitialized += (_, _) =>
		{
			int on = 1;
			// The window handle exists only from SourceInitialized on; a missing dwmapi is ignored
			// so the window still opens, and the return code is discarded.
			try { _ = DwmSetWindowAttribute(new System.Windows.Interop.WindowInteropHelper(this).Handle, 20, ref on, 4); }
			catch (DllNotFoundException) { }
		};
		poll.Tick += async (_, _) =>
		{
			// Skipped while another operation runs, so a slow read never overlaps the next tick;
			// target is captured so the result goes to the row that was read even if the selection
			// changes meanwhile.
			if (!busy && client is not null && Selected is { } target)
				await Run(async ct => { UpdateMeter(await client.ReadAsync(target.Source, ct), target); });
		};
		Loaded += async (_, _) =>
		{
			await Ports();
			// A "--demo" argument fills the grids with demo meters once ports have been listed.
			if (Environment.GetCommandLineArgs().Contains("--demo"))
				DemoClick(this, new());
		};
		ApplyState();
	}

	/// <summary>
	/// Active only with "--screenshot &lt;path&gt;". After load it shows demo data, waits 350 ms
	/// for layout and rendering, saves the window content as PNG and exits with code 0, or with 13
	/// on any exception.
	/// </summary>
	internal void InitializeCapture()
	{
		string[] args = Environment.GetCommandLineArgs();
		int index = Array.IndexOf(args, "--screenshot");
		if (index < 0 || index + 1 >= args.Length)
			return;
		Loaded += async (_, _) =>
		{
			try
			{
			DemoClick(this, new());
			await Task.Delay(350);
			UpdateLayout();
			var content = (FrameworkElement)Content;
			// At 96 DPI one device-independent unit becomes one pixel, so the image matches the
			// content's ActualWidth by ActualHeight.
			var bitmap = new RenderTargetBitmap((int)content.ActualWidth, (int)content.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
			bitmap.Render(content);
			var encoder = new PngBitmapEncoder();
			encoder.Frames.Add(BitmapFrame.Create(bitmap));
			using var file = File.Create(args[index + 1]);
			encoder.Save(file);
			Application.Current.Shutdown(0);
			}
			catch { Application.Current.Shutdown(13); }
		};
	}

	public void InitializeUpdater()
	{
		string[] args = Environment.GetCommandLineArgs();
		// Any of the three test arguments is passed to the update controller as capture mode.
		bool capture = args.Any(x => x == "--ui-test" || x == "--screenshot" || x == "--update-ui-test");
		ObleVo.Updates.UpdateText.Set(L.Language);
		// The delegate tells the update controller when the app is idle: no client, no running
		// operation and no active polling.
		var controller = ObleVo.Updates.UpdateController.Attach(this, new ObleVo.Updates.UpdateProduct("busrelix", "Busrelix", "1.1.0", "{BFDAEFD0-11DD-44B1-88BB-775B556578AD}", () => client is null && !busy && !poll.IsEnabled), capture);
		int index = Array.IndexOf(args, "--update-ui-test");
		if (index >= 0 && index + 1 < args.Length)
			Loaded += async (_, _) => await ObleVo.Updates.UpdateUiTest.RunAsync(this, controller, args[index + 1]);
	}

	/// <summary>
	/// Called from the transport and client, possibly off the UI thread, so the append is posted
	/// through the dispatcher; once closing is set nothing more is queued.
	/// </summary>
	void Log(string message)
	{
		if (closing)
			return;
		Dispatcher.BeginInvoke(() =>
		{
			log.Add($"{DateTimeOffset.Now.ToString("HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture)} · {message}");
			// Keeps the newest 1500 lines: at 1503 entries the first 3 are removed.
			if (log.Count > 1500)
				log.RemoveRange(0, log.Count - 1500);
			// The whole text box is rebuilt from the list on each message, then scrolled to the
			// newest line.
			LogBox.Text = string.Join(Environment.NewLine, log);
			LogBox.ScrollToEnd();
		});
	}
	void Status(string message)
	{
		StatusText.Text = message;
		Log(message);
	}
	void ApplyState()
	{
		bool connected = client is not null;
		ConnectionPanel.IsEnabled = !busy && client is null;
		ConnectButton.IsEnabled = !busy;
		ConnectButton.Content = L.T(connected ? "Disconnect" : "Connect");
		SearchPanel.IsEnabled = connected && !busy;
		StopButton.IsEnabled = busy || poll.IsEnabled;
		DemoButton.IsEnabled = !busy;
		ReadButton.IsEnabled = connected && !busy && Selected is not null;
		// Writes are offered only on a live connection to a meter whose readout decoded, never for
		// demo or offline data.
		bool writable = connected && !busy && Selected?.Source.Data.Decoded == true && !demo && !offline;
		SecondaryWriteButton.IsEnabled = PrimaryWriteButton.IsEnabled = writable;
		// Record writes additionally need a selected record that can be encoded.
		RecordWriteButton.IsEnabled = PrimaryWriteButton.IsEnabled && SelectedPoint?.Source.CanEncode == true;
		ConnectionState.Text = L.T(demo ? "DemoState" : offline ? "Offline" : connected ? "Connected" : "Disconnected");
		MeterCount.Text = meters.Count.ToString();
		// A "+" suffix marks a meter that reported further records not yet read.
		PointCount.Text = points.Count + (Selected?.Source.Data.MoreRecords == true ? "+" : "");
		if (!busy)
			ProgressText.Text = demo ? L.T("DemoHint") : connected ? $"{settings!.Port} · {settings.Baud} baud · 8E1" : L.T("ReadyHint");
		if (string.IsNullOrEmpty(StatusText.Text))
			StatusText.Text = L.T("ReadyHint");
	}
	/// <summary>
	/// NumberStyles.None rejects signs, spaces and separators, so "-1" or " 5" fail like
	/// out-of-range values; the thrown message is just the range, for example "100…15000", which
	/// Run or the caller shows.
	/// </summary>
	static int Integer(TextBox box, int min, int max)
	{
		if (!int.TryParse(box.Text, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int value) || value < min || value > max)
			throw new ArgumentException($"{min}…{max}");
		return value;
	}
	/// <summary>
	/// Throws when no port is chosen; baud falls back to 2400 if none is selected, and each numeric
	/// box is range-checked by Integer.
	/// </summary>
	ConnectionSettings Settings() => new(
		(PortBox.SelectedItem as PortInfo ?? throw new ArgumentException(L.T("NoPort"))).Port,
		(int?)BaudBox.SelectedItem ?? 2400,
		Integer(TimeoutBox, 100, 15000),
		Integer(RetriesBox, 0, 3),
		Integer(GapBox, 20, 5000),
		Integer(PagesBox, 1, 64));
	/// <summary>
	/// With all speeds checked, scans probe six rates starting at 2400; otherwise only the
	/// connected rate, which needs settings from an earlier connect.
	/// </summary>
	int[] Rates() => AllSpeedsBox.IsChecked == true ? [2400, 300, 9600, 1200, 600, 4800] : [settings!.Baud];
	async Task Ports()
	{
		// Diagnostic mode lists a single fixed demo port and skips hardware discovery.
		if (L.DiagnosticMode)
		{
			portItems = [new PortInfo("DEMO", "DEMO · MR003 USB", "DEMO", true)];
			usbProblems = [];
			PortBox.ItemsSource = portItems;
			PortBox.SelectedIndex = 0;
			ShowPortState();
			return;
		}
		try
		{
			// The previous port is remembered so a refresh keeps the user's choice when it still
			// exists.
			string? old = (PortBox.SelectedItem as PortInfo)?.Port;
			(IReadOnlyList<PortInfo> list, IReadOnlyList<UsbProblem> problems) = await Task.Run(PortDiscovery.Find);
			PortBox.ItemsSource = list;
			// Selection order: previous port, then the first suggested port, then, only if no USB
			// problem was found, the first non-Bluetooth port; otherwise nothing is selected.
			PortBox.SelectedItem = list.FirstOrDefault(x => x.Port == old) ?? list.FirstOrDefault(x => x.Suggested) ?? (problems.Count == 0 ? list.FirstOrDefault(x => !x.Name.Contains("Bluetooth", StringComparison.OrdinalIgnoreCase)) : null);
			portItems = list;
			usbProblems = problems;
			ShowPortState();
		}
		catch (Exception error) { DriverState.Text = $"{L.T("Error")}: {error.Message}"; }
	}
	/// <summary>
	/// USB problems take precedence over the no-port and hint messages.
	/// </summary>
	void ShowPortState() =>
		DriverState.Text = usbProblems.Count > 0 ? L.T("MissingDriver") + " · " + string.Join("; ", usbProblems.Select(p => $"{p.Name} / {p.Code}")) :
			portItems.Count == 0 ? L.T("NoPort") : L.T("PortHint");
	void ApplyHeaders()
	{
		string[] headers = ["ID", "Primary", "Manufacturer", "Medium", "Baud", "Points", "Secondary"];
		string[] records = ["#", "Point", "Value", "Unit", "Function", "Storage", "Tariff", "DIF/VIF", "RAW"];
		// Header order must match the grid's column order; "Baud" is the only header left
		// untranslated.
		for (int i = 0; i < headers.Length; i++) MetersGrid.Columns[i].Header = headers[i] == "Baud" ? "Baud" : L.T(headers[i]);
		for (int i = 0; i < records.Length; i++) RecordsGrid.Columns[i].Header = L.T(records[i]);
	}
	/// <summary>
	/// Ports are rescanned only while idle and disconnected, since the port list is locked while
	/// connected.
	/// </summary>
	async void RefreshPorts(object sender, RoutedEventArgs e)
	{ if (!busy && client is null) await Ports(); }
	async void ConnectClick(object sender, RoutedEventArgs e)
	{
		if (busy) return;
		if (client is not null)
		{
			// Disconnecting also stops polling and unchecks the poll box so the timer cannot tick
			// without a client.
			poll.Stop(); PollBox.IsChecked = false; client.Dispose(); client = null; ApplyState(); Status(L.T("Disconnected")); return;
		}
		await Run(async _ =>
		{
			// Reading and validating inside Run means bad input ends as an error message box
			// instead of an unhandled exception.
			settings = Settings(); settings.Validate();
			// The transport is built on the thread pool because opening the serial port may block.
			var transport = await Task.Run(() => new SerialBusTransport(settings, Log));
			client = new(transport, settings, Log);
			demo = offline = false; Clear(); Status(L.T("Connected") + " · " + settings.Port);
		});
	}
	/// <summary>
	/// Single-operation gate shared by every bus action. Calls made while busy return at once
	/// without running. A cancelled write reports WriteUnknown instead of Cancelled, and other
	/// exceptions are logged and shown unless the window is closing.
	/// </summary>
	async Task Run(Func<CancellationToken, Task> action, bool writing = false)
	{
		if (busy) return;
		busy = true; operation = new(); ApplyState();
		try { await action(operation.Token); }
		catch (OperationCanceledException) { Status(L.T(writing ? "WriteUnknown" : "Cancelled")); }
		catch (Exception error)
		{
			Status(L.T("Error") + ": " + error.Message);
			if (!closing) MessageBox.Show(this, L.T("Error") + "\n\n" + error.Message, "Busrelix", MessageBoxButton.OK, MessageBoxImage.Warning);
		}
		finally { operation.Dispose(); operation = null; busy = false; if (!closing) ApplyState(); }
	}
	void Clear()
	{
		meters.Clear(); points.Clear(); MetersGrid.SelectedItem = null;
		MeterTitle.Text = WriteTarget.Text = L.T("ChooseMeter");
	}
	/// <summary>
	/// Scan callbacks may run off the UI thread, so the work is marshalled synchronously. A meter
	/// whose Key matches an existing row replaces that row instead of adding a duplicate, and the
	/// first meter found becomes the selection.
	/// </summary>
	void Add(DiscoveredMeter meter)
	{
		Dispatcher.Invoke(() =>
		{
			int index = meters.ToList().FindIndex(x => x.Source.Key == meter.Key);
			if (index < 0) meters.Add(new(meter)); else meters[index] = new(meter);
			if (MetersGrid.SelectedItem is null) MetersGrid.SelectedIndex = 0;
			ApplyState();
		});
	}
	/// <summary>
	/// Replaces the row that was read or written in place, and keeps it and the selection at their
	/// grid positions. Without that row, it goes through Add, which matches by Key.
	/// </summary>
	void UpdateMeter(DiscoveredMeter meter, MeterRow old)
	{
		// Replacing an item drops it from the grid selection, so the previous selected index is
		// restored afterwards.
		int index = meters.IndexOf(old), selected = MetersGrid.SelectedIndex;
		if (index >= 0) { meters[index] = new(meter); MetersGrid.SelectedIndex = selected; }
		else Add(meter);
		// Called directly so the record list shows the new readout even when no SelectionChanged
		// fires.
		MeterSelection(this, null);
		Status(L.T(meter.Data.MoreRecords ? "ReadIncomplete" : "ReadComplete") + " · " + meter.Id);
	}
	/// <summary>
	/// Progress&lt;T&gt; posts to the context it was created on; Progress() is evaluated on the UI
	/// thread when the scan call's arguments are built.
	/// </summary>
	IProgress<ScanProgress> Progress() => new Progress<ScanProgress>(p =>
	{
		ProgressText.Text = $"{p.Probes} · {p.Target} · {L.T("Meters")}: {p.Found}";
		if (p.Problem is not null) Log(p.Problem);
	});
	async void ScanPrimary(object sender, RoutedEventArgs e)
	{
		// Scans stop polling first so no timed read is queued behind the scan.
		if (client is null) return; poll.Stop(); PollBox.IsChecked = false;
		await Run(async ct =>
		{
			// Primary addresses 0 to 250; a reversed range is rejected before the list is cleared.
			int from = Integer(FromBox, 0, 250), to = Integer(ToBox, 0, 250);
			if (to < from) throw new ArgumentException(L.T("RangeError"));
			Clear(); await client.ScanPrimaryAsync(from, to, Rates(), Add, Progress(), ct); Status(L.T("ScanComplete") + " · " + meters.Count);
		});
	}
	async void ScanSecondary(object sender, RoutedEventArgs e)
	{
		if (client is null) return; poll.Stop(); PollBox.IsChecked = false;
		await Run(async ct =>
		{
			// The manufacturer field is a four-digit hex code split into low and high bytes:
			// "1C2D" gives 0x2D and then 0x1C.
			ushort manufacturer = ushort.Parse(ManufacturerBox.Text, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
			var mask = new SelectionMask(MaskBox.Text.ToUpperInvariant(), (byte)manufacturer, (byte)(manufacturer >> 8), byte.Parse(VersionBox.Text, System.Globalization.NumberStyles.HexNumber), byte.Parse(MediumBox.Text, System.Globalization.NumberStyles.HexNumber));
			// Bytes is evaluated before Clear, so any exception it raises leaves the current meter
			// list in place.
			_ = mask.Bytes; Clear(); await client.ScanSecondaryAsync(mask, Rates(), Add, Progress(), ct); Status(L.T("ScanComplete") + " · " + meters.Count);
		});
	}
	/// <summary>
	/// Cancels the running operation and also stops polling, which ApplyState reflects in the Stop
	/// button.
	/// </summary>
	void StopClick(object sender, RoutedEventArgs e) { operation?.Cancel(); poll.Stop(); PollBox.IsChecked = false; ApplyState(); }
	async void ReadSelected(object sender, RoutedEventArgs e)
	{ if (client is { } connected && Selected is { } target) await Run(async ct =>
	{
		UpdateMeter(await connected.ReadAsync(target.Source, ct), target);
	}); }
	/// <summary>
	/// Rebuilds the records for the selected meter and logs its decoder warnings. The documentation
	/// checkbox is cleared on each change, so every write needs a fresh confirmation for the meter
	/// now chosen.
	/// </summary>
	void MeterSelection(object sender, SelectionChangedEventArgs e)
	{
		if (!initialized) return;
		points.Clear();
		if (Selected is { } selected)
		{
			foreach (MeterRecord record in selected.Source.Data.Records)
				points.Add(new(record));
			// ReadAt is shown in local time.
			MeterTitle.Text = $"{selected.Id} · {selected.Manufacturer} · {selected.Secondary} · {selected.Source.ReadAt.LocalDateTime:yyyy-MM-dd HH:mm:ss}";
			if (selected.Source.Data.MoreRecords) MeterTitle.Text += " · " + L.T("ReadIncomplete");
			if (!selected.Source.Data.Decoded) MeterTitle.Text += " · " + L.T("RawOnly");
			WriteTarget.Text = $"{selected.Id} · {selected.Manufacturer} · {L.T("Primary")}: {selected.Primary} · {selected.Secondary}";
			NewSecondaryBox.Text = selected.Id;
			foreach (string warning in selected.Source.Data.Warnings) Log(warning);
		}
		else MeterTitle.Text = WriteTarget.Text = L.T("ChooseMeter");
		RecordDetail.Text = ""; DocumentedBox.IsChecked = false; ApplyState();
	}
	/// <summary>
	/// Fills the detail line and write form from the selected record and resets the new value to
	/// its current value.
	/// </summary>
	void RecordSelection(object sender, SelectionChangedEventArgs e)
	{
		if (!initialized) return;
		MeterRecord? r = SelectedPoint?.Source;
		RecordDetail.Text = r is null ? "" : $"{r.Encoding} · {L.T("Storage")} {r.Storage} · {L.T("Tariff")} {r.Tariff} · {L.T("Unit")} {r.Subunit} · {r.Warning}";
		WriteRecordName.Text = r is null ? L.T("ChoosePoint") : $"#{r.Index} · {L.T(r.Name)} · {r.Value} {r.Unit} · DIF/VIF {r.HeaderHex}";
		NewValueBox.Text = r?.Value ?? "";
		WritePreview.Text = r?.CanEncode == true ? L.T("DocumentedOnly") : L.T("ReadOnly");
		ApplyState();
	}
	/// <summary>
	/// Without the documentation checkbox a notice is shown and the write is refused; the Yes/No
	/// dialog defaults to No.
	/// </summary>
	bool Confirm(string detail)
	{
		if (DocumentedBox.IsChecked != true) return Notice(L.T("ConfirmDocumented"));
		return MessageBox.Show(this, L.T("ConfirmWrite") + "\n\n" + WriteTarget.Text + "\n\n" + detail, "Busrelix", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes;
	}
	/// <summary>
	/// Returns false so callers such as Confirm can return it directly.
	/// </summary>
	bool Notice(string value) { MessageBox.Show(this, value, "Busrelix", MessageBoxButton.OK, MessageBoxImage.Information); return false; }
	void Result(WriteResult result, MeterRow target)
	{
		// Only a verified write with readback data updates the row; the meter keeps its previous
		// baud and is stamped with the current time.
		if (result.Verified && result.Readback is not null)
			UpdateMeter(new(result.Readback, target.Baud, DateTimeOffset.UtcNow), target);
		Status(L.T(result.Verified ? "WriteVerified" : "WriteNotVerified") + " · " + result.Message);
		if (!result.Verified)
			MessageBox.Show(this, L.T("WriteNotVerified") + "\n\n" + result.Message, "Busrelix", MessageBoxButton.OK, MessageBoxImage.Warning);
	}
	async void ChangePrimary(object sender, RoutedEventArgs e)
	{
		if (client is not { } connected || Selected is not { } target) return;
		await Run(async ct =>
		{
			// New primary addresses are limited to 1 to 250; the check runs before the
			// confirmation dialog.
			byte address = (byte)Integer(NewPrimaryBox, 1, 250);
			if (Confirm($"{L.T("Primary")}: {target.Primary} → {address}\nDIF/VIF 01 7A"))
				Result(await connected.ChangePrimaryAsync(target.Source, address, true, ct), target);
		}, true);
	}
	async void ChangeSecondary(object sender, RoutedEventArgs e)
	{
		if (client is not { } connected || Selected is not { } target) return;
		await Run(async ct =>
		{
			// Bcd is called before confirmation so that an input it rejects throws before any
			// dialog appears; its result is not used.
			string bcd = NewSecondaryBox.Text.Trim(); SecondaryAddress.Bcd(bcd);
			if (Confirm($"ID: {target.Id} → {bcd}\nDIF/VIF 0C 79"))
				Result(await connected.ChangeSecondaryIdAsync(target.Source, bcd, true, ct), target);
		}, true);
	}
	async void WriteRecord(object sender, RoutedEventArgs e)
	{
		if (client is not { } connected || Selected is not { } target || SelectedPoint is not { } point) return;
		await Run(async ct =>
		{
			MeterRecord record = point.Source; string value = NewValueBox.Text;
			// The telegram is encoded locally for the preview and the dialog; the client receives
			// the record and text value, not these bytes.
			byte[] telegram = Records.Encode(record, value); WritePreview.Text = Convert.ToHexString(telegram);
			if (Confirm($"{L.T(record.Name)}: {record.Value} → {value} {record.Unit}\n{Convert.ToHexString(telegram)}"))
				Result(await connected.WriteRecordAsync(target.Source, record, value, true, ct), target);
		}, true);
	}
	void PollChanged(object sender, RoutedEventArgs e)
	{
		if (!initialized) return;
		// The timer is stopped first, so unchecking stops polling and rechecking restarts it with
		// the new interval.
		poll.Stop();
		if (PollBox.IsChecked == true)
		{
			try
			{
				if (client is null || Selected is null) throw new InvalidOperationException(L.T("ChooseMeter"));
				poll.Interval = TimeSpan.FromSeconds(Integer(IntervalBox, 15, 3600));
				poll.Start();
			}
			catch (Exception error) { PollBox.IsChecked = false; Notice(error.Message); }
		}
		ApplyState();
	}
	/// <summary>
	/// Replaces any live connection with two demo meters built from generated frames at primary
	/// addresses 1 and 2, which differ in the third flag, both recorded at 2400 baud.
	/// </summary>
	void DemoClick(object sender, RoutedEventArgs e)
	{
		if (busy) return;
		client?.Dispose(); client = null; poll.Stop(); PollBox.IsChecked = false;
		demo = true; offline = false; Clear();
		foreach ((string id, byte address, bool second) in new[] { ("00000001", (byte)0x01, false), ("00000002", (byte)0x02, true) })
		{
			MbusFrame frame = Frames.Decode(Capture.DemoFrame(id, address, second)).Frame;
			Add(new(Records.Parse(frame), 2400, DateTimeOffset.UtcNow));
		}
		Status(L.T("DemoHint"));
		ApplyState();
	}
	void LanguageChanged(object sender, SelectionChangedEventArgs e)
	{
		if (!initialized || LanguageBox.SelectedItem is not L.LanguageChoice selected) return;
		// The choice is saved, headers and port state are translated again, and the status line is
		// reset to a hint for the current mode.
		L.Set(selected.Code); L.Save(); ApplyHeaders(); ShowPortState();
		StatusText.Text = L.T(demo ? "DemoHint" : offline ? "OfflineHint" : client is not null ? "Connected" : "ReadyHint");
		int index = MetersGrid.SelectedIndex;
		// Rows translate their text when read, so all meters are re-added as new rows to refresh
		// the grid, and the selected index is restored.
		DiscoveredMeter[] values = [.. meters.Select(x => x.Source)];
		meters.Clear();
		foreach (DiscoveredMeter value in values) meters.Add(new(value));
		if (index >= 0) MetersGrid.SelectedIndex = index;
		MeterSelection(this, null); ApplyState();
	}
	/// <summary>
	/// Returns the chosen path, or null when the dialog is cancelled; save dialogs add the
	/// extension and ask before overwriting.
	/// </summary>
	static string? FileName(bool save, string filter, string filename)
	{
		if (save)
		{
			var dialog = new Microsoft.Win32.SaveFileDialog { Filter = filter, FileName = filename, AddExtension = true, OverwritePrompt = true };
			return dialog.ShowDialog() == true ? dialog.FileName : null;
		}
		var open = new Microsoft.Win32.OpenFileDialog { Filter = filter, CheckFileExists = true, Multiselect = false };
		return open.ShowDialog() == true ? open.FileName : null;
	}
	void ExportCsv(object sender, RoutedEventArgs e)
	{
		if (Selected is not { } selected) return;
		try
		{
			string? path = FileName(true, "CSV (*.csv)|*.csv", "Busrelix-" + selected.Id + ".csv");
			if (path is not null)
				File.WriteAllText(path, Csv.Export(selected.Source.Data), new UTF8Encoding(false));
		}
		catch (Exception error) { Notice(error.Message); }
	}
	void SaveProfile(object sender, RoutedEventArgs e)
	{
		try
		{
			// When connected, the active settings are saved; otherwise the form values, which
			// Settings() validates and may reject.
			var value = client is not null ? settings! : Settings();
			string? path = FileName(true, "JSON (*.json)|*.json", "Busrelix-connection.json");
			if (path is not null)
				File.WriteAllText(path, JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = true }));
		}
		catch (Exception error) { Notice(error.Message); }
	}
	void LoadProfile(object sender, RoutedEventArgs e)
	{
		if (busy || client is not null) { Notice(L.T("DisconnectFirst")); return; }
		try
		{
			string? path = FileName(false, "JSON (*.json)|*.json", "");
			if (path is null) return;
			// Profiles over 64 KiB are refused before reading.
			if (new FileInfo(path).Length > 65536) throw new FormatException("Profile is too large.");
			var value = ConnectionSettings.Load(File.ReadAllText(path));
			// A port missing from the current list leaves the port box without a selection.
			PortBox.SelectedItem = ((IEnumerable<PortInfo>)PortBox.ItemsSource).FirstOrDefault(x => x.Port == value.Port);
			BaudBox.SelectedItem = value.Baud;
			TimeoutBox.Text = value.ResponseTimeoutMs.ToString();
			RetriesBox.Text = value.Retries.ToString();
			GapBox.Text = value.GapMs.ToString();
			PagesBox.Text = value.MaxPages.ToString();
		}
		catch (Exception error) { Notice(error.Message); }
	}
	/// <summary>
	/// Switches to offline mode: decoded frames are grouped into readouts by Capture.Merge and
	/// shown like scanned meters, recorded at 2400 baud; refused while connected or busy.
	/// </summary>
	void ImportFrames(IReadOnlyList<MbusFrame> frames)
	{
		if (client is not null || busy) { Notice(L.T("DisconnectFirst")); return; }
		demo = false; offline = true; Clear();
		foreach (MeterReadout reading in Capture.Merge(frames))
			Add(new(reading, 2400, DateTimeOffset.UtcNow));
		Status(L.T("OfflineHint"));
		ApplyState();
	}
	void DecodeHex(object sender, RoutedEventArgs e)
	{
		try { ImportFrames(Capture.Split(Frames.Hex(HexBox.Text))); }
		catch (Exception error) { Notice(error.Message); }
	}
	void OpenCapture(object sender, RoutedEventArgs e)
	{
		try
		{
			string? path = FileName(false, "Busrelix capture (*.json)|*.json|Hex telegram (*.txt;*.hex)|*.txt;*.hex", "");
			if (path is null) return;
			// Captures over 1 MiB are refused; a .json extension selects the capture format and
			// any other file is parsed as hex telegrams.
			if (new FileInfo(path).Length > 1048576) throw new FormatException("Capture is too large.");
			string text = File.ReadAllText(path);
			ImportFrames(Path.GetExtension(path).Equals(".json", StringComparison.OrdinalIgnoreCase) ? Capture.Load(text) : Capture.Split(Frames.Hex(text)));
		}
		catch (Exception error) { Notice(error.Message); }
	}
	void SaveCapture(object sender, RoutedEventArgs e)
	{
		try
		{
			string? path = FileName(true, "Busrelix capture (*.json)|*.json", "Busrelix-capture.json");
			// Saves the source data of every listed meter, not only the selected one.
			if (path is not null) File.WriteAllText(path, Capture.Save(meters.Select(x => x.Source)));
		}
		catch (Exception error) { Notice(error.Message); }
	}
	void SaveLog(object sender, RoutedEventArgs e)
	{
		try
		{
			string? path = FileName(true, "Text (*.txt)|*.txt", "Busrelix-log.txt");
			// Writes at most the 1500 retained log lines.
			if (path is not null) File.WriteAllLines(path, log);
		}
		catch (Exception error) { Notice(error.Message); }
	}
	void SelectContextRow(object sender, System.Windows.Input.MouseButtonEventArgs e)
	{
		// Selects the row that contains the clicked element, so commands that read Selected or
		// SelectedPoint act on that row.
		if (sender is DataGrid grid && e.OriginalSource is DependencyObject source &&
			ItemsControl.ContainerFromElement(grid, source) is DataGridRow row)
		{
			grid.SelectedItem = row.Item;
			row.Focus();
		}
	}
	void Copy(string? value)
	{
		if (string.IsNullOrEmpty(value)) return;
		// A COMException here means the clipboard is in use by another process; the user gets a
		// notice instead of an error.
		try { Clipboard.SetText(value); }
		catch (COMException) { Notice(L.T("ClipboardBusy")); }
	}
	void CopyPrimary(object s, RoutedEventArgs e) => Copy(Selected?.Primary);
	void CopySecondary(object s, RoutedEventArgs e) => Copy(Selected?.Secondary);
	void CopyId(object s, RoutedEventArgs e) => Copy(Selected?.Id);
	void CopyValue(object s, RoutedEventArgs e) => Copy(SelectedPoint?.Value);
	void CopyRaw(object s, RoutedEventArgs e) => Copy(SelectedPoint?.RawHex);
	/// <summary>
	/// Tab-separated, so the line pastes into separate spreadsheet columns.
	/// </summary>
	void CopyRecord(object s, RoutedEventArgs e) => Copy(SelectedPoint is { } row ? $"{row.Name}\t{row.Value}\t{row.Unit}\t{row.HeaderHex}\t{row.RawHex}" : null);
	void DriverHelp(object s, RoutedEventArgs e)
	{
		// The driver page opens in the default browser through the shell only when the user
		// answers Yes.
		if (MessageBox.Show(this, L.T("DriverInstructions"), "Busrelix", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
			System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://www.relay.de/en/products/m-bus-master/mikro-master") { UseShellExecute = true });
	}
	void WebsiteClick(object s, RoutedEventArgs e) => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://vendor.example/") { UseShellExecute = true });
	void WindowClosing(object s, System.ComponentModel.CancelEventArgs e)
	{
		// closing is set first so Log and Run skip UI updates and message boxes while the running
		// operation is cancelled and the client is disposed.
		closing = true;
		poll.Stop();
		operation?.Cancel();
		client?.Dispose();
	}
}
