/*
 * Provides in-memory versions of a browser automation scripting API: a project object with
 * variables, lists, tables and logging, an instance object with tabs, HTML element types,
 * JSON-like tokens, and static task, HTTP and captcha helpers. Variables, lists and tables are
 * created on first lookup by name and kept for the life of the owning ProjectStub. Most browser,
 * network and logging calls do nothing and return "", fresh empty objects or fixed constants.
 * ZennoGlobals holds one shared Zenno, and ProjectStub's element helpers reach the page through
 * that shared instance's ActiveTab. The only page state that changes is a tab's Url through
 * Navigate and an element's InnerText and InnerHtml through its text-setting methods.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using ZennoLab.InterfacesLibrary.Enums.Log;
using ZennoLab.InterfacesLibrary.Enums.Http;
using ZennoLab.InterfacesLibrary;

/// <summary>
/// Two lock objects at global namespace scope, each created once per process. They are distinct
/// from the per-project objects in SyncObjectsStub, so a lock taken on one never excludes code
/// locking the other.
/// </summary>
public static class SyncObjects
{
    public static object ListSyncer { get; } = new object();
    public static object TableSyncer { get; } = new object();
}

namespace ZennoPosterStub
{
    // ── Zenno (global scope) ─────────────────────
    public static class ZennoGlobals
    {
        /// <summary>
        /// A single Zenno is built when ZennoGlobals is first touched, and every read of project or
        /// instance returns the same two objects for the rest of the process.
        /// </summary>
        private static readonly Zenno _zenno = new Zenno();
        public static ProjectStub project => _zenno.project;
        public static InstanceStub instance => _zenno.instance;
    }
    /// <summary>
    /// Pairs one ProjectStub with one InstanceStub. A Zenno made with new has its own pair, but
    /// that project's element helpers still look up the tab through ZennoGlobals, not through this
    /// pair.
    /// </summary>
    public class Zenno
    {
        public ProjectStub project { get; } = new ProjectStub();
        public InstanceStub instance { get; } = new InstanceStub();
    }

    // ── HtmlElement ──────────────────────────────
    public class HtmlElement : HtmlElementStub { }

    // ── Tab ──────────────────────────────────────
    public class Tab : TabStub { }

    // ── SyncObjects ──────────────────────────────
    public class SyncObjectsStub
    {
        /// <summary>
        /// New lock objects are made per ProjectStub, so two projects never share them.
        /// </summary>
        public object ListSyncer { get; } = new object();
        public object TableSyncer { get; } = new object();
    }

    // ── Context ──────────────────────────────────
    public class ContextStub : IContext
    {
        /// <summary>
        /// Uses the default, case-sensitive comparer, unlike the name-keyed collections below, so
        /// "Key" and "key" are separate entries.
        /// </summary>
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        public object this[string name]
        {
            // A missing name yields null rather than throwing. A null name makes the dictionary
            // throw ArgumentNullException on both get and set.
            get { return _values.TryGetValue(name, out var v) ? v : null; }
            set { _values[name] = value; }
        }
    }

    // ── ZennoListCollection (project.Lists) ──────
    public class ZennoListCollection
    {
        /// <summary>
        /// Keys are case-insensitive, so Lists["Emails"] and Lists["emails"] return the same list.
        /// </summary>
        private readonly Dictionary<string, ZennoList> _lists =
            new Dictionary<string, ZennoList>(StringComparer.OrdinalIgnoreCase);
        public ZennoList this[string name]
        {
            get
            {
                // Reading an unknown name creates and stores an empty list, so lookups never
                // return null and every name ever read stays in the collection.
                if (!_lists.ContainsKey(name)) _lists[name] = new ZennoList();
                return _lists[name];
            }
        }
    }

    // ── ZennoTableCollection (project.Tables) ────
    public class ZennoTableCollection
    {
        /// <summary>
        /// Keys are case-insensitive here too, so differently cased names reach one table.
        /// </summary>
        private readonly Dictionary<string, IZennoTable> _tables =
            new Dictionary<string, IZennoTable>(StringComparer.OrdinalIgnoreCase);
        public IZennoTable this[string name]
        {
            get
            {
                // An unknown name creates an empty ZennoTable on read, so the indexer never
                // returns null.
                if (!_tables.ContainsKey(name)) _tables[name] = new ZennoTable();
                return _tables[name];
            }
        }
    }

    // ── ZennoList ────────────────────────────────
    public class ZennoList : List<string>
    {
        /// <summary>
        /// Bind accepts a path and does nothing; the list holds only what code adds to it.
        /// </summary>
        public void Bind(string p) { }
        /// <summary>
        /// Example: a list holding "a" and "b" joined with "," gives "a,b", and an empty list gives
        /// "".
        /// </summary>
        public string Join(string s) => string.Join(s, this);
        /// <summary>
        /// Returns a separate copy, so changing the result leaves this list untouched.
        /// </summary>
        public List<string> ToList() => new List<string>(this);
        /// <summary>
        /// Hides List&lt;string&gt;.ToArray with the same result, a new array copy.
        /// </summary>
        public string[] ToArray() => base.ToArray();
    }

    // ── ZennoTable (IZennoTable) ─────────────────
    public class ZennoTable : IZennoTable
    {
        /// <summary>
        /// Each row is its own column-name-to-value map, so rows can hold different column sets: a
        /// row from AddRow with three values has three columns while another may have none.
        /// </summary>
        private readonly List<Dictionary<string, string>> _rows = new List<Dictionary<string, string>>();
        private bool _isBound;
        /// <summary>
        /// Binding only flips IsBound; the path is ignored and no data is loaded.
        /// </summary>
        public void Bind(string p) { _isBound = true; }
        public void Unbind() { _isBound = false; }
        public bool IsBound => _isBound;
        public int RowCount => _rows.Count;
        /// <summary>
        /// Counts only the first row's columns, so a table whose row 0 is empty reports 0 even if
        /// later rows have values.
        /// </summary>
        public int ColumnsCount => _rows.Count > 0 ? _rows[0].Count : 0;
        public string this[int row, string col]
        {
            // Out-of-range rows and missing columns read as "" rather than throwing.
            get { return (row >= 0 && row < _rows.Count && _rows[row].ContainsKey(col)) ? _rows[row][col] : ""; }
            // Writing past the end appends empty rows first. Setting [3,"Name"] on an empty table
            // adds four rows, leaves rows 0 to 2 empty and stores the value in row 3. A negative
            // row adds nothing and throws from the list indexer.
            set { while (_rows.Count <= row) _rows.Add(new Dictionary<string, string>()); _rows[row][col] = value; }
        }
        public string this[int row, int col]
        {
            get
            {
                // Position-based reads return "" when the row, or the column position within that
                // row's own column count, is out of range.
                if (row < 0 || row >= _rows.Count || col < 0 || col >= _rows[row].Count) return "";
                // The column position follows the order in which the row dictionary enumerates its
                // values, the same order the setter below uses for its keys.
                return _rows[row].Values.ElementAt(col);
            }
            set
            {
                while (_rows.Count <= row) _rows.Add(new Dictionary<string, string>());
                // Column names are copied to a list so that a position can be turned into a name;
                // the value is then replaced under that name.
                var columns = _rows[row].Keys.ToList();
                // A position outside the row's existing columns is dropped without error. This
                // setter can change values but never add a column, even when rows were padded just
                // above.
                if (col >= 0 && col < columns.Count) _rows[row][columns[col]] = value;
            }
        }
        public void AddRow(params string[] values)
        {
            var row = new Dictionary<string, string>();
            // Names columns Column1, Column2 and so on. AddRow("x", "y") stores Column1 = x and
            // Column2 = y, which can later be read as [row,"Column2"] or [row,1]. With no values
            // it adds an empty row.
            for (int i = 0; i < values.Length; i++) row["Column" + (i + 1)] = values[i];
            _rows.Add(row);
        }
        /// <summary>
        /// Out-of-range indexes are ignored, and removing a row shifts later rows down by one.
        /// </summary>
        public void DeleteRow(int i) { if (i >= 0 && i < _rows.Count) _rows.RemoveAt(i); }
        public void Clear() => _rows.Clear();
        /// <summary>
        /// Rows lacking the column are skipped rather than yielding "", so the result can be
        /// shorter than RowCount.
        /// </summary>
        public IEnumerable<string> GetColumnValues(string cn)
            => _rows.Where(r => r.ContainsKey(cn)).Select(r => r[cn]);
    }

    // ── Variable ─────────────────────────────────
    public class Variable
    {
        /// <summary>
        /// Holds the text value; AsInt and AsBool parse it again on each read.
        /// </summary>
        public string Value { get; set; } = "";
        /// <summary>
        /// Example: "42" gives 42, while "", null or "4.2" give 0.
        /// </summary>
        public int AsInt  => int.TryParse(Value, out int r) ? r : 0;
        /// <summary>
        /// Only text that bool.TryParse reads as true, such as "true" or "TRUE", gives true; "1" or
        /// "yes" give false.
        /// </summary>
        public bool AsBool => bool.TryParse(Value, out bool r) && r;
        /// <summary>
        /// A null Value prints as "".
        /// </summary>
        public override string ToString() => Value ?? "";
    }

    // ── VariableCollection ───────────────────────
    public class VariableCollection
    {
        /// <summary>
        /// Names are case-insensitive, so "Login" and "login" reach the same Variable.
        /// </summary>
        private readonly Dictionary<string, Variable> _variables =
            new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
        public Variable this[string n]
        {
            // Reading creates a Variable with Value "" when the name is new, so the indexer never
            // returns null and Keys grows with every name read.
            get { if (!_variables.ContainsKey(n)) _variables[n] = new Variable(); return _variables[n]; }
        }
        public IEnumerable<string> Keys => _variables.Keys;
        /// <summary>
        /// Adds a variable only if it is missing, so an existing value is kept.
        /// </summary>
        public void QuickCreateVariable(string n)
        {
            if (!_variables.ContainsKey(n)) _variables[n] = new Variable();
        }
        /// <summary>
        /// Unlike the indexer, this check creates nothing.
        /// </summary>
        public bool ContainsKey(string n) => _variables.ContainsKey(n);
    }

    // ── CookieContainerStub ──────────────────────
    public class CookieContainerStub
    {
        /// <summary>
        /// Clearing does nothing, and GetPairs returns "" whatever domain is passed.
        /// </summary>
        public void Clear() { }
        public string GetPairs(string d) => "";
    }

    // ── ProfileStub ──────────────────────────────
    public class ProfileStub
    {
        /// <summary>
        /// Plain settable strings with fixed starting values; setting them changes nothing else in
        /// this code.
        /// </summary>
        public string UserAgent { get; set; } = "Mozilla/5.0";
        public string AcceptLanguage { get; set; } = "en-US,en;q=0.5";
        public string UserAgentOsCpu { get; set; } = "Windows NT 10.0";
        public CookieContainerStub CookieContainer { get; } = new CookieContainerStub();
        /// <summary>
        /// SetHeader ignores both arguments, so UserAgent and the other properties keep their
        /// values.
        /// </summary>
        public void SetHeader(NavigatorField f, string v) { /* no-op */ }
        
        // Identity properties
        public string Email { get; set; } = string.Empty;
        /// <summary>
        /// Identity fields start empty and are plain storage with no validation.
        /// </summary>
        public string Password { get; set; } = string.Empty;
        public string Username { get; set; } = string.Empty;
        public string Phone { get; set; } = string.Empty;
        public string FirstName { get; set; } = string.Empty;
        public string LastName { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Login { get; set; } = string.Empty;
        public string Surname { get; set; } = string.Empty;
        public string Patronymic { get; set; } = string.Empty;
        public string Country { get; set; } = string.Empty;
        public string City { get; set; } = string.Empty;
    }

    // ── ProjectStub ──────────────────────────────
    public class ProjectStub
    {
        /// <summary>
        /// Every collection here is created with the project and lives as long as it, so two
        /// ProjectStub objects share no variables, lists or tables.
        /// </summary>
        public VariableCollection Variables { get; } = new VariableCollection();
        public ZennoListCollection Lists { get; } = new ZennoListCollection();
        public ZennoTableCollection Tables { get; } = new ZennoTableCollection();
        public SyncObjectsStub SyncObjects { get; } = new SyncObjectsStub();
        public IContext Context { get; } = new ContextStub();
        /// <summary>
        /// Captured once from the working directory at construction; later changes to the process
        /// directory are not reflected.
        /// </summary>
        public string Directory { get; set; } = System.Environment.CurrentDirectory;
        public ProfileStub Profile { get; } = new ProfileStub();
        /// <summary>
        /// A new GUID string per ProjectStub, so each project reports a different id.
        /// </summary>
        public string TaskId { get; set; } = System.Guid.NewGuid().ToString();

        /// <summary>
        /// Overload resolution picks this parameterless form for GetProxy(), so a call with no
        /// argument returns "". The optional-parameter form below runs only when a type is passed:
        /// it gives the http address for "http" and the socks5 address for anything else.
        /// </summary>
        public string GetProxy() => "";
        public string GetProxy(string type = "http") => type == "http" ? "http://proxy:8080" : "socks5://proxy:1080";

        // Logging
        public void SendToLog(string t, string s = "", LogType type = LogType.Info, bool sh = true, LogColor col = LogColor.Black) { }
        /// <summary>
        /// Every logging overload has an empty body, so messages are discarded and no LogType,
        /// LogColor or show flag has any effect.
        /// </summary>
        public void SendToLog(string t, LogColor col) { }
        public void SendInfoToLog(string t, string s = "", bool sh = true) { }
        public void SendInfoToLog(string t, bool sh) { }
        public void SendInfoToLog(string t, LogColor col) { }
        public void SendWarningToLog(string t, string s = "", bool sh = true) { }
        public void SendWarningToLog(string t, bool sh) { }
        public void SendWarningToLog(string t, LogColor col) { }
        public void SendErrorToLog(string t, string s = "", bool sh = true) { }
        public void SendErrorToLog(string t, bool sh) { }
        public void SendErrorToLog(string t, LogColor col) { }

        // Element helpers (delegate to active tab)
        public HtmlElement FindElementByXPath(string xpath, int idx = 0) => ZennoGlobals.instance?.ActiveTab?.FindElementByXPath(xpath, idx) ?? new HtmlElement();
        /// <summary>
        /// These helpers go through ZennoGlobals.instance and its ActiveTab, not through any
        /// instance tied to this project. The null-conditional chain with a ?? fallback means a
        /// null instance or tab yields a new empty element or collection instead of throwing.
        /// </summary>
        public HtmlElementCollection FindElementsByXPath(string xpath) => ZennoGlobals.instance?.ActiveTab?.FindElementsByXPath(xpath) ?? new HtmlElementCollection();
        /// <summary>
        /// The timeout is passed along, but TabStub ignores it, so this returns at once.
        /// </summary>
        public HtmlElement WaitForElementByXPath(string xpath, int to = 10, int idx = 0) => ZennoGlobals.instance?.ActiveTab?.WaitForElementByXPath(xpath, to, idx) ?? new HtmlElement();
        public HtmlElement FindElementById(string id) => ZennoGlobals.instance?.ActiveTab?.FindElementById(id) ?? new HtmlElement();
        public HtmlElement FindElementByClassName(string cn, int idx = 0) => ZennoGlobals.instance?.ActiveTab?.FindElementByClassName(cn, idx) ?? new HtmlElement();
        public HtmlElement FindElementByTagName(string tn, int idx = 0) => ZennoGlobals.instance?.ActiveTab?.FindElementByTagName(tn, idx) ?? new HtmlElement();
        /// <summary>
        /// Mode and idx pass through unchanged, and the tab returns a new element regardless.
        /// </summary>
        public HtmlElement FindElementByAttribute(string tag, string attr, string val, string mode = "text", int idx = 0)
            => ZennoGlobals.instance?.ActiveTab?.FindElementByAttribute(tag, attr, val, mode, idx) ?? new HtmlElement();

        // Variable shortcuts
        public void SetVar(string n, string v) => Variables[n].Value = v;
        /// <summary>
        /// Reading through the indexer creates the variable if it is new. So d is returned only
        /// when the stored Value is null, for example after SetVar(n, null); a name never set
        /// yields "".
        /// </summary>
        public string GetVar(string n, string d = "") => Variables[n]?.Value ?? d;
        /// <summary>
        /// Example: "15" returns 15, while "", "15.0" or a value too large for int returns d.
        /// </summary>
        public int GetVarInt(string n, int d = 0) => int.TryParse(Variables[n]?.Value, out int r) ? r : d;
        /// <summary>
        /// Only text that bool.TryParse accepts gives a parsed result; "1" or "yes" return d.
        /// </summary>
        public bool GetVarBool(string n, bool d = false) => bool.TryParse(Variables[n]?.Value, out bool r) ? r : d;
    }

    // ── InstanceStub ─────────────────────────────
    public class InstanceStub
    {
        /// <summary>
        /// ActiveTab is one fixed Tab for the life of the instance, and it is not the Tab placed in
        /// AllTabs, so Navigate on ActiveTab does not show in AllTabs[0].
        /// </summary>
        public Tab ActiveTab { get; } = new Tab();
        public Tab[] AllTabs { get; } = new Tab[] { new Tab() };
        /// <summary>
        /// Emulation and window settings are plain storage that nothing here reads.
        /// </summary>
        public string EmulationLevel { get; set; } = "Normal";
        public bool UseFullMouseEmulation { get; set; } = false;
        public bool UseBrowserWithoutContent { get; set; } = false;
        public string FormTitle { get; set; } = "ZennoPoster";
        /// <summary>
        /// Caps every pause at 100 ms: Sleep(5000) blocks for 100 ms and Sleep(30) for 30. A value
        /// of -1 passes through as Thread.Sleep's infinite wait, and lower negatives make
        /// Thread.Sleep throw ArgumentOutOfRangeException.
        /// </summary>
        public void Sleep(int ms) => System.Threading.Thread.Sleep(Math.Min(ms, 100));
        /// <summary>
        /// Wait goes through Sleep and so gets the same 100 ms cap.
        /// </summary>
        public void Wait(int ms) => Sleep(ms);
        /// <summary>
        /// The window, cookie, proxy and upload calls from here down have empty bodies or constant
        /// results.
        /// </summary>
        public void WaitFieldEmulationDelay() { }
        public void WaitForUserAction(int s) { }
        public void AddToTitle(string t) { }
        public void CloseAllTabs() { }
        public void SetProxy(string p) { }
        public string GetCookie(string d, bool a) => "";
        public void SetWindowSize(int w, int h) { }
        public void SetFileUploadPolicy(string p, string e) { }
        public void SetFilesForUpload(string p) { }
        public void SetFilesForUpload(string p, string e) { }
        /// <summary>
        /// Any address returns the active tab.
        /// </summary>
        public Tab GetTabByAddress(string a) => ActiveTab;
        /// <summary>
        /// Navigation only updates ActiveTab.Url, which GetCurrentURL, GetCurrentUrl and GetUrl
        /// then report; the tab ignores the second argument.
        /// </summary>
        public void Navigate(string u) => ActiveTab?.Navigate(u);
        public void Navigate(string u, string e) => ActiveTab?.Navigate(u, e);
        /// <summary>
        /// As on ProjectStub, a call with no argument binds to this overload and returns "".
        /// </summary>
        public string GetProxy() => "";
        public string GetProxy(string t = "http") => t == "http" ? "http://proxy:8080" : "socks5://proxy:1080";
    }

    // ── TabStub ──────────────────────────────────
    public class TabStub
    {
        /// <summary>
        /// Settable page state: DomText and Url keep their starting values until code assigns them
        /// or calls Navigate.
        /// </summary>
        public string DomText { get; set; } = "<html><body>Stub</body></html>";
        public string Url { get; set; } = "about:blank";
        public string Name { get; set; } = "Tab1";
        public bool IsBusy { get; set; } = false;
        /// <summary>
        /// Each tab owns one DocumentStub, one ImageStub and one CanvasStub for its whole life; the
        /// document's Image is a separate object from this Image.
        /// </summary>
        public DocumentStub MainDocument { get; } = new DocumentStub();
        public ImageStub Image { get; } = new ImageStub();
        public CanvasStub CvsCaptcha { get; } = new CanvasStub();
        /// <summary>
        /// Only stored; no method here reads it.
        /// </summary>
        public int NavigateTimeout { get; set; } = 30;

        /// <summary>
        /// All three URL getters return the same Url field.
        /// </summary>
        public string GetCurrentURL() => Url;
        public string GetCurrentUrl() => Url;
        public string GetUrl() => Url;
        public string GetDomText() => DomText;
        public string GetName() => Name;

        // Element finding
        public HtmlElement FindElementByXPath(string xpath, int idx = 0) => new HtmlElement();
        /// <summary>
        /// Every finder returns a new, empty element or collection per call. Two lookups for the
        /// same query give different objects, and no element keeps edits across lookups.
        /// </summary>
        public HtmlElement FindElementByAttribute(string tag, string attr, string val, string mode = "text", int idx = 0) => new HtmlElement();
        public HtmlElement FindElementsByTags(string tag) => new HtmlElement();
        public HtmlElementCollection FindElementsByAttribute(string tag, string attr, string val, string mode = "text") => new HtmlElementCollection();
        public HtmlElementCollection FindElementsByXPath(string xpath) => new HtmlElementCollection();
        public HtmlElement FindElementById(string id) => new HtmlElement();
        public HtmlElement FindElementByClassName(string cn, int idx = 0) => new HtmlElement();
        public HtmlElement FindElementByTagName(string tn, int idx = 0) => new HtmlElement();
        /// <summary>
        /// Wait variants ignore the timeout and return at once, either by delegating to the
        /// matching Find method or by building a new element directly.
        /// </summary>
        public HtmlElement WaitForElementByXPath(string xpath, int to = 10, int idx = 0) => FindElementByXPath(xpath, idx);
        public HtmlElement WaitForElementById(string id, int to = 10) => new HtmlElement();
        public HtmlElement WaitForElementByClassName(string cn, int to = 10, int idx = 0) => new HtmlElement();
        public HtmlElement WaitForElementByTagName(string tn, int to = 10, int idx = 0) => new HtmlElement();
        public HtmlElement WaitForElementByAttribute(string tag, string attr, string val, string mode = "text", int to = 10, int idx = 0)
            => FindElementByAttribute(tag, attr, val, mode, idx);
        /// <summary>
        /// Delegates to FindElementsByXPath, so the result is an empty collection whatever the
        /// timeout.
        /// </summary>
        public HtmlElementCollection WaitForElementsByXPath(string xpath, int to = 10) => FindElementsByXPath(xpath);
        public HtmlElementCollection WaitForElementsByClassName(string cn, int to = 10) => new HtmlElementCollection();
        public HtmlElementCollection WaitForElementsByTagName(string tn, int to = 10) => new HtmlElementCollection();
        public HtmlElementCollection WaitForElementsByAttribute(string tag, string attr, string val, string mode = "text", int to = 10)
            => FindElementsByAttribute(tag, attr, val, mode);

        // Mouse emulation
        public void FullEmulationMouseMove(int x, int y) { }
        /// <summary>
        /// Tab-level mouse emulation has empty bodies; no coordinates or buttons are recorded.
        /// </summary>
        public void FullEmulationMouseClick(string b, string a) { }
        public void FullEmulationMouseDragAndDrop(int x1, int y1, int x2, int y2) { }

        // Misc
        public void WaitDownloading() { }
        /// <summary>
        /// Only Url changes. The second argument is accepted and ignored, and DomText stays as it
        /// was.
        /// </summary>
        public void Navigate(string u, string e = "") { Url = u; }
        public void Close() { }
        public void Refresh() { }
        public void KeyEvent(string k, string a, string m = "") { }
    }

    // ── DocumentStub ─────────────────────────────
    public class DocumentStub
    {
        /// <summary>
        /// Script evaluation returns "" boxed as an object. A cast to string gives "", while a cast
        /// to a number type throws InvalidCastException.
        /// </summary>
        public object EvaluateScript(string js) => "";
        public HtmlElement FindElementById(string id) => new HtmlElement();
        public HtmlElement FindElementByXPath(string xpath, int idx = 0) => new HtmlElement();
        public ImageStub Image { get; } = new ImageStub();
    }

    // ── HtmlElementStub ──────────────────────────
    public class HtmlElementStub
    {
        /// <summary>
        /// Base64 text returned by every drawing method; it is the same literal that ImageStub and
        /// CanvasStub return.
        /// </summary>
        private const string _stub64 = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==";
        
        /// <summary>
        /// Elements returned by the finders report IsVoid and IsNull as false, so checks on them
        /// pass.
        /// </summary>
        public bool IsVoid { get; set; } = false;
        public bool IsNull { get; set; } = false;
        public string InnerText { get; set; } = "";
        public string InnerHtml { get; set; } = "";
        public string OuterHtml { get; set; } = "";
        public int Width { get; set; } = 100;
        public int Height { get; set; } = 100;
        public string TagName { get; set; } = "div";
        public bool IsEnabled { get; set; } = true;
        public bool IsVisible { get; set; } = true;
        public bool IsSelected { get; set; } = false;
        /// <summary>
        /// Text is an alias of InnerText, so writing either changes both.
        /// </summary>
        public string Text { get => InnerText; set => InnerText = value; }
        /// <summary>
        /// Parent starts null and Children starts empty, and nothing here links elements together.
        /// </summary>
        public HtmlElementStub Parent { get; set; }
        public HtmlElementCollection Children { get; } = new HtmlElementCollection();
        /// <summary>
        /// These four properties route through GetAttribute and SetAttribute, which return "" and
        /// discard writes. Assigning Id or Value therefore has no effect, and reading it gives "".
        /// </summary>
        public string Value { get => GetAttribute("value"); set => SetAttribute("value", value); }
        public string Href { get => GetAttribute("href"); set => SetAttribute("href", value); }
        public string Id { get => GetAttribute("id"); set => SetAttribute("id", value); }
        public string ClassName { get => GetAttribute("class"); set => SetAttribute("class", value); }
        
        /// <summary>
        /// SetText writes through SetValue and so updates InnerHtml too, while TypeText goes
        /// through InputText and changes InnerText only. After SetText("a") both are "a"; after
        /// TypeText("b"), InnerText is "b" and InnerHtml keeps "a".
        /// </summary>
        public void SetText(string t) => SetValue(t, "text", true);
        public void TypeText(string t) => InputText(t);
        public string GetText() => InnerText;
        /// <summary>
        /// The flag is ignored, and both overloads return InnerText.
        /// </summary>
        public string GetText(bool h) => InnerText;
        public string GetInnerText() => InnerText;
        public string GetInnerHtml() => InnerHtml;
        public string GetOuterHtml() => OuterHtml;
        /// <summary>
        /// The tag argument is dropped before forwarding, and the forwarded call returns a new
        /// empty collection.
        /// </summary>
        public HtmlElementCollection FindElementsByAttribute(string tag, string attr, string val, string mode = "text") => FindChildrenByAttribute(attr, val, mode);
        /// <summary>
        /// Overloads differ only by the index parameter. A call such as
        /// FindElementsByClassName("x") binds to the collection form because it needs no default
        /// filled, while passing an index gives a new single element.
        /// </summary>
        public HtmlElement FindElementsByClassName(string cn, int idx = 0) => new HtmlElement();
        public HtmlElementCollection FindElementsByClassName(string cn) => new HtmlElementCollection();
        public HtmlElement FindElementsByTagName(string tn, int idx = 0) => new HtmlElement();
        public HtmlElementCollection FindElementsByTagName(string tn) => new HtmlElementCollection();
        
        // Mouse emulation
        public void FullEmulationMouseClick(string b = "left", string a = "click") => Click();
        /// <summary>
        /// Mouse emulation forwards to Click, DoubleClick or Focus, all empty, so coordinates,
        /// button and action names have no effect. Right-click passes "right" and ends in the same
        /// Click.
        /// </summary>
        public void FullEmulationMouseDoubleClick(string b = "left") => DoubleClick();
        public void FullEmulationMouseDragAndDrop(int x1, int y1, int x2, int y2) { }
        public void FullEmulationMouseClickAt(int x, int y, string b = "left") => Click();
        public void FullEmulationMouseHover() => Focus();
        public void FullEmulationMouseRightClick() => FullEmulationMouseClick("right", "click");
        
        // Attributes
        public string GetAttribute(string n) => "";
        public void SetAttribute(string n, string v) { }
        /// <summary>
        /// Tests GetAttribute, which returns "", so HasAttribute is false for every name.
        /// </summary>
        public bool HasAttribute(string n) => !string.IsNullOrEmpty(GetAttribute(n));
        public void RemoveAttribute(string n) { }
        /// <summary>
        /// Style reads return "" and style writes are discarded.
        /// </summary>
        public string GetStylePropertyValue(string n) => "";
        public void SetStylePropertyValue(string n, string v) { }
        
        // Interaction
        public void Click() { }
        public void DoubleClick() { }
        public void Focus() { }
        public void Blur() { }
        /// <summary>
        /// Replaces rather than appends: typing "b" after "a" leaves "b".
        /// </summary>
        public void InputText(string t) => InnerText = t;
        /// <summary>
        /// Ignores mode and f and writes v to both InnerText and InnerHtml.
        /// </summary>
        public void SetValue(string v, string m = "text", bool f = true) { InnerText = v; InnerHtml = v; }
        public void SetSelectedItems(string v) { }
        public void RiseEvent(string e, string t) { }
        
        // Finding
        public HtmlElementStub FindChildByXPath(string xpath, int idx = 0) => new HtmlElementStub();
        /// <summary>
        /// Child finders return a new, unattached element or empty collection whatever the query.
        /// </summary>
        public HtmlElementStub FindChildByAttribute(string tag, string attr, string val, string mode = "text", int idx = 0) => new HtmlElementStub();
        public HtmlElementCollection FindChildrenByTags(string tag) => new HtmlElementCollection();
        public HtmlElementCollection FindChildrenByAttribute(string attr, string val, string mode = "text") => new HtmlElementCollection();
        
        // Drawing/Canvas
        public string DrawToBitmap(bool full) => _stub64;
        /// <summary>
        /// Returns the same constant regardless of region, size or flag.
        /// </summary>
        public string DrawPartToBitmap(int x, int y, int w, int h, bool full) => _stub64;
        public string DrawToBitmapAsBase64(bool full) => _stub64;
        /// <summary>
        /// Returns a new 1x1 Bitmap per call, a GDI+ object the caller owns and disposes.
        /// </summary>
        public Bitmap DrawAsBitmap(bool full) => new Bitmap(1, 1);
        
        /// <summary>
        /// Because Id and ClassName read "", output looks like &lt;div id="" class="" text="..."
        /// /&gt;. InnerText is inserted as is, without escaping quotes.
        /// </summary>
        public override string ToString() => $"<{TagName} id=\"{Id}\" class=\"{ClassName}\" text=\"{InnerText}\" />";
    }

    // ── HtmlElementCollection ────────────────────
    public class HtmlElementCollection : IEnumerable<HtmlElement>
    {
        /// <summary>
        /// Filled only through Add; the collections that finders return are left empty.
        /// </summary>
        private readonly List<HtmlElement> _elements = new List<HtmlElement>();
        public int Count => _elements.Count;
        /// <summary>
        /// Indexing follows List&lt;T&gt;, so any index outside 0 to Count - 1 throws
        /// ArgumentOutOfRangeException, including [0] on an empty finder result.
        /// </summary>
        public HtmlElement this[int idx] => _elements[idx];
        public void Add(HtmlElement it) => _elements.Add(it);
        public IEnumerator<HtmlElement> GetEnumerator() => _elements.GetEnumerator();
        /// <summary>
        /// The non-generic enumerator forwards to the generic one, so foreach and LINQ see the same
        /// list.
        /// </summary>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    // ── ImageStub ────────────────────────────────
    public class ImageStub
    {
        /// <summary>
        /// Defaults to 300 by 150; settable, but tied to no pixel data.
        /// </summary>
        public int Width { get; set; } = 300;
        public int Height { get; set; } = 150;
        /// <summary>
        /// Writes nothing, leaving the stream's content and position unchanged.
        /// </summary>
        public void Save(Stream s, System.Drawing.Imaging.ImageFormat f) { }
        /// <summary>
        /// The format is ignored, and the same constant as HtmlElementStub is returned.
        /// </summary>
        public string ToBase64(System.Drawing.Imaging.ImageFormat fmt = null) => "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==";
    }

    // ── CanvasStub ──────────────────────────────
    public class CanvasStub
    {
        /// <summary>
        /// Returns a new ImageStub per call, so size edits on one result are not seen on the next.
        /// </summary>
        public ImageStub ToImage() => new ImageStub();
        public string ToBase64() => "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==";
    }

    // ── Marshal (System.Runtime.InteropServices) ──
    public static class Marshal
    {
        /// <summary>
        /// Declared in the ZennoPosterStub namespace, so code inside that namespace that names
        /// Marshal binds to this class ahead of an imported System.Runtime.InteropServices.Marshal.
        /// Copies do nothing, leaving destination arrays unchanged.
        /// </summary>
        public static void Copy(IntPtr source, byte[] destination, int startIndex, int length) {}
        public static void Copy(IntPtr source, int[] destination, int startIndex, int length) {}
        public static void Copy(byte[] source, int startIndex, IntPtr destination, int length) {}
        /// <summary>
        /// AllocHGlobal returns IntPtr.Zero for any size, and FreeHGlobal ignores its argument;
        /// likewise StringToHGlobalAnsi gives IntPtr.Zero and PtrToStringAnsi gives "".
        /// </summary>
        public static IntPtr AllocHGlobal(int cb) => IntPtr.Zero;
        public static void FreeHGlobal(IntPtr hglobal) {}
        public static IntPtr StringToHGlobalAnsi(string s) => IntPtr.Zero;
        public static string PtrToStringAnsi(IntPtr ptr) => "";
    }

    // ── Newtonsoft.Json stubs ────────────────────
    public static class JsonConvertStub
    {
        /// <summary>
        /// Ignores the object and returns the text of an empty JSON object.
        /// </summary>
        public static string SerializeObject(object o) => "{}";
        /// <summary>
        /// Returns default(T): null for reference types, and zero or false for value types.
        /// </summary>
        public static T DeserializeObject<T>(string j) => default(T);
        /// <summary>
        /// Builds a fresh instance through Activator.CreateInstance and ignores the JSON text. An
        /// interface, an abstract class or a type without a public parameterless constructor makes
        /// it throw.
        /// </summary>
        public static object DeserializeObject(string j, Type t) => Activator.CreateInstance(t);
    }

    public class JObjectStub
    {
        /// <summary>
        /// No entries are added in this class, so ContainsKey is false and Properties is empty for
        /// every instance.
        /// </summary>
        private readonly Dictionary<string, JTokenStub> _properties = new Dictionary<string, JTokenStub>();
        /// <summary>
        /// Parse ignores its text.
        /// </summary>
        public static JObjectStub Parse(string j) => new JObjectStub();
        
        /// <summary>
        /// A missing key yields a new empty token rather than null, so chained lookups like
        /// obj["a"]["b"] do not throw.
        /// </summary>
        public JTokenStub this[string k] => _properties.ContainsKey(k) ? _properties[k] : new JTokenStub();
        public bool ContainsKey(string k) => _properties.ContainsKey(k);
        public IEnumerable<string> Properties() => _properties.Keys;
    }
    
    public class JArrayStub
    {
        private readonly List<JTokenStub> _items = new List<JTokenStub>();
        /// <summary>
        /// Parse ignores its text and returns an empty array, so Count is 0.
        /// </summary>
        public static JArrayStub Parse(string j) => new JArrayStub();
        /// <summary>
        /// An index at or past Count returns a new empty token, while a negative index reaches the
        /// list indexer and throws.
        /// </summary>
        public JTokenStub this[int idx] => idx < _items.Count ? _items[idx] : new JTokenStub();
        public int Count => _items.Count;
        public IEnumerable<JTokenStub> Children() => _items;
    }
    
    public class JTokenStub
    {
        /// <summary>
        /// Starts as "", and nothing in this class changes it.
        /// </summary>
        private string _value = "";
        /// <summary>
        /// A null token converts to "", and the int conversion of "" gives 0.
        /// </summary>
        public static implicit operator string(JTokenStub t) => t?._value ?? "";
        public static implicit operator int(JTokenStub t) => int.TryParse(t?._value, out int r) ? r : 0;
        public override string ToString() => _value ?? "";
        /// <summary>
        /// Every nested lookup, by key or by index, returns a new empty token.
        /// </summary>
        public JTokenStub this[string k] => new JTokenStub();
        public JTokenStub this[int idx] => new JTokenStub();
    }

    // ── ZennoPoster static methods ───────────────
    public static class ZennoPoster
    {
        // Task control
        public static void StartTask(string n) { }
        /// <summary>
        /// Task control overloads by name or by id all have empty bodies.
        /// </summary>
        public static void StartTask(System.Guid id) { }
        public static void InterruptTask(string n) { }
        public static void InterruptTask(System.Guid id) { }
        public static void StopTask(string n) { }
        public static void StopTask(System.Guid id) { }
        public static void SetTries(string n, int c) { }
        public static void SetTries(System.Guid id, int c) { }
        public static void AddTries(string n, int c) { }
        public static void AddTries(System.Guid id, int c) { }
        
        // Task management
        public static void AddTask() { }
        /// <summary>
        /// GetTaskInfo returns "", and TasksList returns a new empty list on each call.
        /// </summary>
        public static string GetTaskInfo(System.Guid id) => "";
        public static void RemoveTask(System.Guid id) { }
        public static List<string> TasksList() => new List<string>();
        public static void SetExecutionSettings(System.Guid id, string s) { }
        
        // Captcha
        public static string CaptchaRecognition(string dll, string base64, string parameters) => "";
        /// <summary>
        /// Both recognition overloads return "", so callers get an empty answer.
        /// </summary>
        public static string CaptchaRecognition(string dll, Bitmap bmp, string path) => "";
        
        // Utilities
        public static void FtpUploadDirectory(string host, int port, string user, string pass, string remotePath, string localPath, bool recursive, bool overwrite) { }
        /// <summary>
        /// Returns "" without contacting any server; the FTP upload above does nothing either.
        /// </summary>
        public static string MailConfirm(string timeout, string email, string password, string server, int port, bool useSsl, bool useImap, bool removeMessages, bool useHtml, string regexSubject, string regexBody, int folder) => "";

        // Parser
        public static class Parser
        {
            /// <summary>
            /// Returns a new empty list, so a foreach over the result runs zero times.
            /// </summary>
            public static IEnumerable<string> ParseByXpath(string html, string xpath, string returnType) => new List<string>();
        }

        // HTTP
        public static class HTTP
        {
            /// <summary>
            /// Every argument is ignored. Each call returns a new eight-byte array with the same
            /// fixed contents, so writes to one result do not affect the next.
            /// </summary>
            public static byte[] RequestBytes(HttpMethod method, string url, string content,
                string contentPostingType = "", string proxy = "", string Encoding = "UTF-8",
                ResponceType respType = ResponceType.BodyOnly, int Timeout = 30000,
                string Cookies = "", string UserAgent = "", bool UseRedirect = true,
                int MaxRedirectCount = 5, string[] AdditionalHeaders = null,
                string DownloadPath = "", bool UseOriginalUrl = true,
                bool throwExceptionOnError = false, object cookieContainer = null,
                bool removeDefaultHeaders = true) => new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

            /// <summary>
            /// The byte-content overload behaves the same way and returns its own new array.
            /// </summary>
            public static byte[] RequestBytes(HttpMethod method, string url, byte[] content,
                string contentPostingType = "", string proxy = "", string Encoding = "UTF-8",
                ResponceType respType = ResponceType.BodyOnly, int Timeout = 30000,
                string Cookies = "", string UserAgent = "", bool UseRedirect = true,
                int MaxRedirectCount = 5, string[] AdditionalHeaders = null,
                string DownloadPath = "", bool UseOriginalUrl = true,
                bool throwExceptionOnError = false, object cookieContainer = null,
                bool removeDefaultHeaders = true) => new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
        }
    }
}
