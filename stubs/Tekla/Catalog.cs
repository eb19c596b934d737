// Stand-in for Tekla Structures' Open API (Catalogs), written for this project from its callers.
using System.Collections.Generic;
using System.Linq;
using Tekla.Structures.Model;

namespace Tekla.Structures.Catalogs
{
    /// <summary>The stand-in's catalog table (Calcul.cs): its named profiles and its materials.</summary>
    public class CatalogHandler
    {
        /// <summary>
        /// True only while this stub's model store is open, unlike Tekla, where it reports whether
        /// a running Tekla Structures can be reached.
        /// </summary>
        public bool GetConnectionStatus() => Store.Db != null;

        public ProfileItemEnumerator GetLibraryProfileItems() =>
            new ProfileItemEnumerator(Tabel.Profiles.Select(p => new LibraryProfileItem { ProfileName = p.Name }).ToList());

        public MaterialItemEnumerator GetMaterialItems() =>
            new MaterialItemEnumerator(Tabel.Materials.Select(m => new MaterialItem
            {
                MaterialName = m.Name,
                Type = m.Type == "STEEL" ? MaterialItem.MaterialItemTypeEnum.STEEL
                     : m.Type == "CONCRETE" ? MaterialItem.MaterialItemTypeEnum.CONCRETE : MaterialItem.MaterialItemTypeEnum.REBAR,
                ProfileDensity = m.Density,
            }).ToList());
    }

    public class LibraryProfileItem
    {
        internal LibraryProfileItem() { }
        public string ProfileName { get; internal set; }
    }

    public class MaterialItem
    {
        public enum MaterialItemTypeEnum { STEEL, CONCRETE, REBAR }
        internal MaterialItem() { }
        public string MaterialName { get; internal set; }
        public MaterialItemTypeEnum Type { get; internal set; }
        /// <summary>kg/m³</summary>
        public double ProfileDensity { get; internal set; }
    }

    public class ProfileItemEnumerator : ListEnumerator<LibraryProfileItem> { internal ProfileItemEnumerator(List<LibraryProfileItem> l) : base(l) { } }

    public class MaterialItemEnumerator : ListEnumerator<MaterialItem> { internal MaterialItemEnumerator(List<MaterialItem> l) : base(l) { } }
}
