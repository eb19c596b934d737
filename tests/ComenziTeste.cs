/*
 * Each test runs commands by name, with optional JSON parameters, on a fresh copy of the sample
 * model and checks the dictionary that comes back, reading nested objects through O and lists
 * through L. The constructor rebuilds the model before every test, because xUnit makes a new
 * instance of the class for each [Fact], so a selection, marking or saved change in one test never
 * reaches another. The expected counts, weights and names hold only for the sample model's
 * contents.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using D = System.Collections.Generic.Dictionary<string, object>;

namespace BriveTro.Tekla.Tests
{
    /// <summary>Cite un test pe comanda, pe modelul de exemplu, prin Executor → Comenzi.Executa.</summary>
    public class ComenziTeste
    {
        // piese din modelul de exemplu
        const string C1 = "DCF68CFF-ED05-4AF2-8D1A-1D2628C71295";   // stalp HEB240
        /// <summary>
        /// The lowercase form of this GUID is also used below, to check that lookups ignore case.
        /// </summary>
        const string B1 = "E7D81314-BF2E-4938-A5AD-5F3D05D8529E";   // grinda IPE300, 5.88 m
        const string GB1 = "3D558B44-2973-41D0-B1E6-2BEFD8CD67C3";  // grinda de beton 300*500

        public ComenziTeste() { Mediu.ModelNou(); }

        [Fact]
        public void Context_si_diag()
        {
            var c = Mediu.Ruleaza("context");
            Assert.Equal("Exemplu", c["model"]);
            Assert.Equal("Tekla Structures 2024.0", c["program"]);
            Assert.Equal("Hala exemplu", c.O("proiect")["nume"]);
            Assert.Equal(2, c.L("faze").Count);
            // Numeric results are boxed doubles, so 1.0 is expected here; a boxed int 1 would not
            // be equal under Assert.Equal on objects.
            Assert.Equal(1.0, c["faza_curenta"]);

            var d = Mediu.Ruleaza("_diag");
            Assert.Equal(true, d["tekla_conectat"]);
            Assert.Equal("STA", d["fir"]);
            Assert.Equal("2024.0", d["versiune_tekla"]);
        }

        [Fact]
        public void Rezumat_numara_piesele_si_obiectele()
        {
            var r = Mediu.Ruleaza("rezumat");
            Assert.Equal(9.0, r["piese"]);
            Assert.Equal(3.0, r.O("piese_pe_tip")["placa"]);   // doua placi si platbanda PL10*200
            var otel = r.L("pe_material").Cast<D>().Single(x => (string)x["material"] == "otel");
            // The summary rounds steel weight to whole kilograms: the 1146.96 kg that the
            // quantities command reports becomes 1147.
            Assert.Equal(1147.0, otel["greutate_kg"]);
            Assert.Equal(7.0, r.O("alte_obiecte")["asamblari"]);
            Assert.Equal(3.0, r.O("alte_obiecte")["armaturi"]);
            Assert.Equal(1.0, r.O("alte_obiecte")["plase_sudate"]);
        }

        [Fact]
        public void Elemente_si_asamblari()
        {
            // The GUID is sent in lowercase, so finding the beam proves that the match ignores
            // case.
            var e = Mediu.Ruleaza("elemente", "{\"guiduri\":[\"" + B1.ToLowerInvariant() + "\"]}");
            Assert.Equal(1.0, e["total"]);
            var b = (D)e.L("elemente")[0];
            Assert.Equal("IPE300", b["profil"]);
            Assert.Equal(5.88, b["lungime_m"]);
            // Assert.Equal with precision 0 rounds both values to whole numbers: 42.2 × 5.88 =
            // 248.136 gives 248.14, so the weight must round to 248.
            Assert.Equal(Math.Round(42.2 * 5.88, 2), (double)b["greutate_kg"], 0);

            var a = Mediu.Ruleaza("asamblari", "{\"pozitie\":\"C1\"}");
            var c1 = (D)a.L("asamblari")[0];
            Assert.Equal(359.5, c1["greutate_kg"]);
            Assert.Equal(3.0, c1["nr_piese"]);
            // The assembly at position C1 is built around the HEB240 column C1 and has 3 parts
            // weighing 359.5 kg in total.
            Assert.Equal("HEB240", c1["piesa_principala"]);
        }

        [Fact]
        public void Cantitati_otel_beton_si_armatura()
        {
            var c = Mediu.Ruleaza("cantitati");
            Assert.Equal(1146.96, c.O("otel")["greutate_kg"]);
            Assert.Equal(6.23, c.O("beton")["volum_m3"]);

            var a = Mediu.Ruleaza("armatura", "{\"pe_pozitii\":true}");
            Assert.Equal(126.4, a["greutate_totala_kg"]);
            // The diameter is a double, so it is compared with 16 after the cast.
            var d16 = a.O("bare").L("pe_diametru").Cast<D>().Single(x => (double)x["diametru_mm"] == 16);
            Assert.Equal(4.0, d16["nr_bare"]);
            Assert.Equal(1.0, a.O("plase_sudate")["bucati"]);
        }

        [Fact]
        public void Selecteaza_arata_marcheaza_si_sterge_marcajele()
        {
            // The third GUID is not in the model, so only two are found and exactly one lands in
            // negasite.
            var s = Mediu.Ruleaza("selecteaza", "{\"guiduri\":[\"" + C1 + "\",\"" + B1 + "\",\"00000000-0000-0000-0000-000000000001\"]}");
            Assert.Equal(2.0, s["gasite"]);
            Assert.Single(s.L("negasite"));
            // The context command reports the current selection size, which now matches the two
            // objects found.
            Assert.Equal(2.0, Mediu.Ruleaza("context")["selectie"]);

            Assert.Equal(true, Mediu.Ruleaza("arata", "{\"guiduri\":[\"" + GB1 + "\"]}")["zoom"]);
            Assert.Equal(1.0, Mediu.Ruleaza("selecteaza", "{\"guiduri\":[\"" + GB1 + "\"]}")["gasite"]);

            // Any markings are cleared first, so the later count of removed markings covers only
            // the two made by marcheaza.
            Mediu.Ruleaza("sterge_marcaje");
            Assert.Equal(2.0, Mediu.Ruleaza("marcheaza", "{\"guiduri\":[\"" + C1 + "\",\"" + B1 + "\"]}")["marcate"]);
            Assert.Equal(2.0, Mediu.Ruleaza("sterge_marcaje")["sterse"]);
        }

        [Fact]
        public void Planse_si_tiparirea_lor()
        {
            var l = Mediu.Ruleaza("planse");
            Assert.Equal(2.0, l["planse_gasite"]);
            var c1 = l.L("planse").Cast<D>().Single(x => (string)x["marca"] == "C1");
            Assert.Equal(false, c1["la_zi"]);
            Assert.Equal(true, c1["modificata_dupa_emitere"]);
            Assert.Equal("asamblare", c1["tip"]);

            // Two marks are asked for, but one file (G1) and one error entry are expected, so a
            // mark without a drawing is reported in erori rather than failing the whole command.
            var t = Mediu.Ruleaza("ia_planse", "{\"marci\":[\"G1\",\"X9\"]}");
            var f = (D)t.L("fisiere").Single();
            Assert.Equal("G1.pdf", f["nume"]);
            Assert.Contains("Plan general", File.ReadAllText((string)f["cale"]));
            Assert.Single(t.L("erori"));
        }

        [Fact]
        public void Setari_atribute_si_optiuni()
        {
            var s = Mediu.Ruleaza("setari", "{\"optiuni\":[\"XS_VERSION\"]}");
            // View names are compared in order, as the visible views are listed.
            Assert.Equal(new object[] { "3d", "Plan +4000" }, s.L("vederi").Select(v => ((D)v)["nume"]));
            Assert.Equal("2024.0", s.O("optiuni")["XS_VERSION"]);
            Assert.Equal(true, s.O("plan_de_lucru")["global"]);
            // The global work plane has its x axis along (1, 0, 0), with each component returned
            // as a double.
            Assert.Equal(new object[] { 1.0, 0.0, 0.0 }, s.O("plan_de_lucru").L("axa_x"));

            var a = (D)Mediu.Ruleaza("atribute", "{\"guiduri\":[\"" + B1 + "\"]}").L("obiecte").Single();
            Assert.Equal(30.0, a.O("utilizator")["FIRE_RESISTANCE"]);
            Assert.Equal("IPE300", a.O("raport")["PROFILE"]);
            Assert.Equal(1.0, a.O("raport")["PHASE"]);

            var o = Mediu.Ruleaza("_optiune", "{\"nume\":[\"XS_VERSION\",\"XS_NU_EXISTA\"]}");
            Assert.Equal("2024.0", o["XS_VERSION"]);
            // For an option that is not set, the expected text is "(false) " followed by an empty
            // value, while a set option gives just its value.
            Assert.Equal("(false) ", o["XS_NU_EXISTA"]);
        }

        [Fact]
        public void Fisiere_si_deschide_cu_modelul_nesalvat()
        {
            // The open model's folder is copied beside itself under another name, so the file
            // listing shows a second model that can be opened.
            var dosar = (string)Mediu.Ruleaza("_diag")["dosar_model"];
            Mediu.Copiaza(dosar, Path.Combine(Path.GetDirectoryName(dosar)!, "Al_doilea"));
            var l = Mediu.Ruleaza("fisiere");
            var modele = l.L("modele").Cast<D>().ToList();
            Assert.Equal(true, modele.Single(x => (string)x["nume"] == "Exemplu")["deschis"]);
            var id = (double)modele.Single(x => (string)x["nume"] == "Al_doilea")["id"];

            // o schimbare aprobata ramine nesalvata: alt model se deschide doar cu salveaza=true
            var cod = Mediu.Ruleaza("modifica", "{\"operatii\":[{\"tip\":\"grinda\",\"start_m\":[0,6,4],\"sfarsit_m\":[6,6,4],\"profil\":\"IPE300\",\"material\":\"S355JR\"}]}")["propunere"];
            // The first modifica call only returns a proposal code; this second call, with that
            // code and acord, applies it and lists the new object's GUID in noi.
            var noua = (string)Mediu.Ruleaza("modifica", "{\"propunere\":\"" + cod + "\",\"acord\":\"chat\"}").L("noi")[0];
            var d = Mediu.Ruleaza("deschide", "{\"id\":" + id + "}");
            Assert.Equal(false, d["deschis"]);
            Assert.Equal(true, d["nesalvat"]);
            // The model folder still ends in Exemplu, so the refused open left the unsaved model
            // in place.
            Assert.EndsWith("Exemplu", (string)Mediu.Ruleaza("_diag")["dosar_model"]);

            Assert.Equal(true, Mediu.Ruleaza("deschide", "{\"id\":" + id + ",\"salveaza\":true}")["deschis"]);
            // The new beam's GUID is searched for in the first model's file, ignoring case, which
            // shows that salveaza=true wrote the change before switching.
            Assert.Contains(noua, File.ReadAllText(Path.Combine(dosar, "Exemplu.db1")), StringComparison.OrdinalIgnoreCase);
            Assert.EndsWith("Al_doilea", (string)Mediu.Ruleaza("_diag")["dosar_model"]);
        }

        [Fact]
        public void Vedere_raport_si_export_ifc_fac_fisiere()
        {
            var v = (D)Mediu.Ruleaza("vedere_3d", "{\"vedere\":\"3d\"}").L("fisiere").Single();
            Assert.Equal("Vedere Tekla 3d.png", v["nume"]);
            // 0x89 is the first byte of the PNG signature, so the snapshot was written as a PNG.
            Assert.Equal(0x89, File.ReadAllBytes((string)v["cale"])[0]);

            Assert.Contains("Lista_piese", Mediu.Ruleaza("rapoarte").L("sabloane"));
            var r = (D)Mediu.Ruleaza("raport", "{\"sablon\":\"Lista_piese\"}").L("fisiere").Single();
            Assert.EndsWith(".txt", (string)r["nume"]);
            Assert.Contains("IPE300", File.ReadAllText((string)r["cale"]));

            var i = (D)Mediu.Ruleaza("export_ifc").L("fisiere").Single();
            Assert.Equal("Exemplu.ifc", i["nume"]);
            // The IFC text must contain the beam's GUID, compared without regard to case.
            Assert.Contains(B1, File.ReadAllText((string)i["cale"]), StringComparison.OrdinalIgnoreCase);
        }

        [Fact]
        public void Verifica_gaseste_coliziunile_si_desenele_emise_modificate()
        {
            // The check is asked to find collisions within a 10 s limit; terminat being true means
            // it finished inside that time.
            var v = Mediu.Ruleaza("verifica", "{\"coliziuni\":true,\"timp_s\":10}");
            Assert.Equal(2.0, v.O("coliziuni")["gasite"]);
            Assert.Equal(true, v.O("coliziuni")["terminat"]);
            Assert.Contains(v.L("constatari").Cast<D>(),
                c => (string)c["tema"] == "desene" && (string)c["nivel"] == "rosu");
            Assert.Equal(0.0, Mediu.Ruleaza("context")["selectie"]);   // selectia omului pusa la loc
        }

        [Fact]
        public void Biblioteca_listeaza_catalogul()
        {
            var b = Mediu.Ruleaza("biblioteca", "{\"cauta\":\"HE\"}");
            // Searching for "HE" is expected to return exactly these two profiles, in this order.
            Assert.Equal(new object[] { "HEA200", "HEB240" }, b.L("profile"));
            Assert.Contains(Mediu.Ruleaza("biblioteca", "{\"fel\":\"material\"}").L("materiale").Cast<D>(),
                m => (string)m["nume"] == "C25/30" && (double)m["densitate_kg_m3"] == 2500);
        }
    }
}
