/*
 * Keeps the window's texts in an English and a German table and sets which one is read. The
 * language starts from the saved choice, else from the UI culture. It can only take a code from
 * Languages, so T can always index Texts with it. T falls back to the English table and then to
 * the key itself, which lets the English table leave out every key whose text equals the key. Set
 * changes the language for this run only, and Save writes it to a file that the next start reads
 * back.
 */
using System.Globalization;
using System.IO;

namespace Busrelix;

/// <summary>
/// Texts of the window in English and German, and the language chosen for the next start.
/// </summary>
public static class L
{
	/// <summary>
	/// An entry for a language picker: ToString returns Name, so anything that shows the object as
	/// text, such as a list item, shows "Deutsch" rather than the record's generated text.
	/// </summary>
	public sealed record LanguageChoice(string Code, string Name)
	{
		public override string ToString() => Name;
	}

	/// <summary>
	/// These codes are the only values Language can take: Saved and Set both check against them,
	/// and the culture fallback yields only "de" or "en".
	/// </summary>
	public static IReadOnlyList<LanguageChoice> Languages { get; } = [new("en", "English"), new("de", "Deutsch")];
	/// <summary>
	/// Static initializers run in declaration order, and Language's initializer calls Saved, which
	/// reads this path and Languages; both must stay declared above Language or Saved would see
	/// null.
	/// </summary>
	static readonly string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Busrelix", "language.txt");
	/// <summary>
	/// At start: the saved choice; else German where the user's UI culture is German; else English.
	/// </summary>
	public static string Language { get; private set; } = Saved() ?? (CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de" ? "de" : "en");
	/// <summary>
	/// A capture run shows the fixed DEMO port instead of this machine's ports.
	/// </summary>
	public static bool DiagnosticMode { get; } = Environment.GetCommandLineArgs().Any(x => x is "--screenshot" or "--ui-test" or "--update-ui-test");

	/// <summary>
	/// Returns null for a missing or unreadable file or a code not in Languages, so Language falls
	/// back to the culture. FileNotFoundException and DirectoryNotFoundException are IOExceptions,
	/// so a first start with no file lands in the catch. Trim lets a file holding "de" and a line
	/// break still match, while one holding "fr" gives null.
	/// </summary>
	static string? Saved()
	{
		try { string code = File.ReadAllText(file).Trim(); return Languages.Any(x => x.Code == code) ? code : null; }
		catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return null; }
	}
	/// <summary>
	/// An unknown code becomes "en", so Set("fr") leaves English. Nothing is written here; Save has
	/// to be called as well for the choice to outlast this run.
	/// </summary>
	public static void Set(string code) => Language = Languages.Any(x => x.Code == code) ? code : "en";
	/// <summary>
	/// A failure to write the choice is ignored; the language has switched all the same.
	/// </summary>
	public static void Save()
	{
		// The folder under the application data path may not exist yet, and WriteAllText does not
		// create folders, so CreateDirectory comes first; it does nothing when the folder is
		// already there.
		try { Directory.CreateDirectory(Path.GetDirectoryName(file)!); File.WriteAllText(file, Language); }
		catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
	}
	/// <summary>
	/// The text in the current language, else the English text, else the key itself.
	/// </summary>
	public static string T(string key) =>
		Texts[Language].TryGetValue(key, out string? text) || Texts["en"].TryGetValue(key, out text) ? text : key;

	/// <summary>
	/// The German table holds button and status texts, column headers, media, quantities and
	/// function names; the English table holds only texts that differ from their key. With English
	/// chosen, T("Meters") finds no English entry and returns "Meters"; with German it returns
	/// "Zähler". A key added to the German table alone therefore shows the key itself in English.
	/// </summary>
	static readonly Dictionary<string, Dictionary<string, string>> Texts = new()
	{
		["en"] = new()
		{
			["DemoState"] = "Demo",
			["DemoHint"] = "Demo: two synthetic meters, no bus access.",
			["OfflineHint"] = "Imported telegrams, shown offline.",
			["ReadyHint"] = "Choose the COM port and connect, or open a capture.",
			["NoPort"] = "No COM port found. Plug in the M-Bus level converter.",
			["PortHint"] = "Choose the COM port of the M-Bus level converter.",
			["MissingDriver"] = "The USB driver of the level converter is missing or faulty",
			["DriverInstructions"] = "Windows reports no working driver for the M-Bus level converter. Open the driver's web page?",
			["WriteUnknown"] = "Cancelled during a write: the meter may have applied it. Read it again.",
			["ChooseMeter"] = "Choose a meter.",
			["ChoosePoint"] = "Choose a record.",
			["RangeError"] = "The end of the range lies below its start.",
			["ScanComplete"] = "Scan complete",
			["ReadComplete"] = "Read complete",
			["ReadIncomplete"] = "Readout incomplete",
			["RawOnly"] = "Raw telegram only",
			["DocumentedOnly"] = "Write only a record that the meter's documentation names as writable.",
			["ReadOnly"] = "This record cannot be written.",
			["ConfirmDocumented"] = "Confirm first that the meter's documentation allows this write.",
			["ConfirmWrite"] = "Write to this meter?",
			["WriteVerified"] = "Write verified",
			["WriteNotVerified"] = "Write not verified",
			["DisconnectFirst"] = "Disconnect first.",
			["ClipboardBusy"] = "Another program is using the clipboard. Try again.",
		},
		["de"] = new()
		{
			["Connect"] = "Verbinden",
			["Disconnect"] = "Trennen",
			["Connected"] = "Verbunden",
			["Disconnected"] = "Getrennt",
			["DemoState"] = "Demo",
			["Offline"] = "Offline",
			["DemoHint"] = "Demo: zwei synthetische Zähler, kein Buszugriff.",
			["OfflineHint"] = "Importierte Telegramme, offline angezeigt.",
			["ReadyHint"] = "COM-Port wählen und verbinden oder eine Aufzeichnung öffnen.",
			["NoPort"] = "Kein COM-Port gefunden. M-Bus-Pegelwandler anschließen.",
			["PortHint"] = "COM-Port des M-Bus-Pegelwandlers wählen.",
			["MissingDriver"] = "Der USB-Treiber des Pegelwandlers fehlt oder ist fehlerhaft",
			["DriverInstructions"] = "Windows meldet keinen funktionierenden Treiber für den M-Bus-Pegelwandler. Webseite des Treibers öffnen?",
			["Error"] = "Fehler",
			["Cancelled"] = "Abgebrochen",
			["WriteUnknown"] = "Während des Schreibens abgebrochen: der Zähler hat es eventuell übernommen. Erneut auslesen.",
			["ChooseMeter"] = "Zähler wählen.",
			["ChoosePoint"] = "Datenpunkt wählen.",
			["Meters"] = "Zähler",
			["RangeError"] = "Das Ende des Bereichs liegt vor seinem Anfang.",
			["ScanComplete"] = "Suche abgeschlossen",
			["ReadComplete"] = "Auslesen abgeschlossen",
			["ReadIncomplete"] = "Auslesung unvollständig",
			["RawOnly"] = "Nur Rohtelegramm",
			["DocumentedOnly"] = "Nur Datenpunkte schreiben, die die Dokumentation des Zählers als beschreibbar nennt.",
			["ReadOnly"] = "Dieser Datenpunkt kann nicht geschrieben werden.",
			["ConfirmDocumented"] = "Zuerst bestätigen, dass die Dokumentation des Zählers dieses Schreiben erlaubt.",
			["ConfirmWrite"] = "In diesen Zähler schreiben?",
			["WriteVerified"] = "Schreiben bestätigt",
			["WriteNotVerified"] = "Schreiben nicht bestätigt",
			["DisconnectFirst"] = "Zuerst trennen.",
			["ClipboardBusy"] = "Ein anderes Programm verwendet die Zwischenablage. Erneut versuchen.",
			["ID"] = "ID",
			["Primary"] = "Primär",
			["Manufacturer"] = "Hersteller",
			["Medium"] = "Medium",
			["Points"] = "Punkte",
			["Secondary"] = "Sekundär",
			["#"] = "#",
			["Point"] = "Datenpunkt",
			["Value"] = "Wert",
			["Unit"] = "Einheit",
			["Function"] = "Funktion",
			["Storage"] = "Speicher",
			["Tariff"] = "Tarif",
			["DIF/VIF"] = "DIF/VIF",
			["RAW"] = "Roh",
			["Other"] = "Sonstiges",
			["Oil"] = "Öl",
			["Electricity"] = "Elektrizität",
			["Gas"] = "Gas",
			["Heat"] = "Wärme",
			["Steam"] = "Dampf",
			["Hot water"] = "Warmwasser",
			["Water"] = "Wasser",
			["Heat cost allocator"] = "Heizkostenverteiler",
			["Compressed air"] = "Druckluft",
			["Cooling"] = "Kälte",
			["Heat / cooling"] = "Wärme / Kälte",
			["System"] = "System",
			["Dual water"] = "Zweiwegwasser",
			["Pressure"] = "Druck",
			["A/D converter"] = "A/D-Wandler",
			["Custom unit"] = "Eigene Einheit",
			["Voltage"] = "Spannung",
			["Current"] = "Strom",
			["Parameter set"] = "Parametersatz",
			["Model version"] = "Modellversion",
			["Hardware version"] = "Hardwareversion",
			["Firmware version"] = "Firmwareversion",
			["Software version"] = "Softwareversion",
			["Energy"] = "Energie",
			["Volume"] = "Volumen",
			["Mass"] = "Masse",
			["On time"] = "Einschaltdauer",
			["Operating time"] = "Betriebsdauer",
			["Power"] = "Leistung",
			["Volume flow"] = "Volumenstrom",
			["Mass flow"] = "Massenstrom",
			["Flow temperature"] = "Vorlauftemperatur",
			["Return temperature"] = "Rücklauftemperatur",
			["Temperature difference"] = "Temperaturdifferenz",
			["External temperature"] = "Außentemperatur",
			["Date"] = "Datum",
			["Date / time"] = "Datum / Uhrzeit",
			["Averaging duration"] = "Mittelungsdauer",
			["Actuality duration"] = "Aktualitätsdauer",
			["Fabrication number"] = "Fabrikationsnummer",
			["Identification"] = "Identifikation",
			["Primary address"] = "Primäradresse",
			["Temperature"] = "Temperatur",
			["Counter"] = "Zählwerk",
			["Counter 1"] = "Zählwerk 1",
			["Counter 2"] = "Zählwerk 2",
			["Manufacturer data"] = "Herstellerdaten",
			["Instantaneous"] = "Momentanwert",
			["Maximum"] = "Maximum",
			["Minimum"] = "Minimum",
			["Error state"] = "Fehlerzustand",
		},
	};
}
