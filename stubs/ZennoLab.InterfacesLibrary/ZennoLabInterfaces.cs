// Stand-in for the ZennoPoster SDK (ZennoLab.InterfacesLibrary), which can't be had here.
// It holds only the types that src/ZennoPosterStub/ZennoSdkCoreStubs.cs names, written from
// those callers, and is compiled into ZennoPosterStubs.dll so that snippets compile against it.
using System.Collections.Generic;

namespace ZennoLab.InterfacesLibrary.Enums.Log
{
    public enum LogType { Info, Warning, Error }

    public enum LogColor { Black }
}

namespace ZennoLab.InterfacesLibrary.Enums.Http
{
    public enum HttpMethod { GET, POST }

    public enum ResponceType { BodyOnly }

    /// <summary>Header fields that ProfileStub.SetHeader sets.</summary>
    public enum NavigatorField { UserAgent, AcceptLanguage, UserAgentOsCpu }
}

namespace ZennoLab.InterfacesLibrary
{
    /// <summary>project.Context: named values shared by a project's snippets.</summary>
    public interface IContext
    {
        object this[string name] { get; set; }
    }

    /// <summary>project.Tables[name]: a table of rows keyed by column name.</summary>
    public interface IZennoTable
    {
        void Bind(string p);
        void Unbind();
        bool IsBound { get; }
        int RowCount { get; }
        int ColumnsCount { get; }
        string this[int row, string col] { get; set; }
        string this[int row, int col] { get; set; }
        void AddRow(params string[] values);
        void DeleteRow(int i);
        void Clear();
        IEnumerable<string> GetColumnValues(string cn);
    }
}
