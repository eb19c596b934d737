// Stand-in for Tekla Structures' Open API (Tekla.Structures), written for this project from its callers.
using System.Collections.Generic;

namespace Tekla.Structures
{
    /// <summary>The common body of the stand-in's enumerators over a list read at once.</summary>
    public abstract class ListEnumerator<T> where T : class
    {
        readonly List<T> _l;
        int _i = -1;
        internal ListEnumerator(List<T> l) { _l = l; }
        public bool MoveNext() => ++_i < _l.Count;
        public T Current => _i >= 0 && _i < _l.Count ? _l[_i] : null;
    }

    /// <summary>The number of an object in the open model.</summary>
    public class Identifier
    {
        public int ID;
        internal Identifier(int id) { ID = id; }
    }

    /// <summary>Advanced options: the <c>name=value</c> lines of options.ini in the open model's folder.</summary>
    public static class TeklaStructuresSettings
    {
        public static bool GetAdvancedOption(string name, ref string value)
        {
            var v = Model.Store.Option(name);
            value = v ?? "";
            return v != null;
        }
    }

    public static class TeklaStructuresInfo
    {
        /// <summary>The XS_VERSION option of the open model, else "2024.0".</summary>
        public static string GetCurrentProgramVersion() => Model.Store.Option("XS_VERSION") ?? "2024.0";
    }
}
