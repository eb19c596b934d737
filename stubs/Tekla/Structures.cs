// Stand-in for Tekla Structures' Open API (Tekla.Structures), written for this project from its callers.
namespace Tekla.Structures
{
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
