/*
 * Tests the command rules against a model rebuilt before each test. Unknown commands and bad JSON
 * fail with ArgumentException. Changes and plans are only proposed until the same proposal code
 * returns with the consent "chat". An approved plan limits which operation types apply until it is
 * closed or stopped. PeGlobal must restore the user's work plane even after an exception, and
 * "setari" reports that plane in metres.
 */
using System;
using System.Linq;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using Xunit;

namespace BriveTro.Tekla.Tests
{
    /// <summary>Regulile pe care stau comenzile: acordul din chat, planul, erorile, planul de lucru.</summary>
    public class RegulileTeste
    {
        const string B1 = "E7D81314-BF2E-4938-A5AD-5F3D05D8529E";

        /// <summary>
        /// xUnit creates a new instance for every test, so each test starts from the fresh model,
        /// where "elemente" counts 9 elements.
        /// </summary>
        public RegulileTeste() { Mediu.ModelNou(); }

        [Fact]
        public void Comanda_necunoscuta_si_parametrii_stricati_dau_ArgumentException()
        {
            Assert.Contains("necunoscuta", Assert.Throws<ArgumentException>(() => Mediu.Ruleaza("nu_exista")).Message);
            Assert.Contains("JSON", Assert.Throws<ArgumentException>(() => Mediu.Ruleaza("elemente", "{max:")).Message);
        }

        [Fact]
        public void Modifica_propune_si_aplica_doar_cu_acordul_din_chat()
        {
            var p = Mediu.Ruleaza("modifica", "{\"operatii\":[{\"tip\":\"grinda\",\"start_m\":[0,6,4],\"sfarsit_m\":[6,6,4],\"profil\":\"IPE300\",\"material\":\"S355JR\"}]}");
            // Without a proposal code, modifica changes nothing; it counts the one operation as
            // marked and returns a code to approve.
            Assert.Equal(false, p["modificat"]);
            Assert.Equal(1.0, p["marcate"]);
            var cod = (string)p["propunere"];

            // Consent "da" is rejected with an exception, and the element count stays at 9, so
            // nothing was applied.
            Assert.Throws<InvalidOperationException>(() => Mediu.Ruleaza("modifica", "{\"propunere\":\"" + cod + "\",\"acord\":\"da\"}"));
            Assert.Equal(9.0, Mediu.Ruleaza("elemente")["total"]);

            var a = Mediu.Ruleaza("modifica", "{\"propunere\":\"" + cod + "\",\"acord\":\"chat\"}");
            Assert.Equal(true, a["modificat"]);
            Assert.Single(a.L("noi"));
            var noua = Mediu.Ruleaza("elemente", "{\"guiduri\":[\"" + a.L("noi")[0] + "\"]}");
            // Start [0,6,4] and end [6,6,4] differ only in x, by 6 m, so the new beam is 6 m long.
            Assert.Equal(6.0, ((System.Collections.Generic.Dictionary<string, object>)noua.L("elemente")[0])["lungime_m"]);
            // codul s-a folosit o data
            Assert.Throws<InvalidOperationException>(() => Mediu.Ruleaza("modifica", "{\"propunere\":\"" + cod + "\",\"acord\":\"chat\"}"));
        }

        [Fact]
        public void Planul_aprobat_acopera_doar_ce_s_a_cerut_si_se_incheie()
        {
            // The plan allows only operations of type "clasa"; any other type is outside it.
            var plan = "\"titlu\":\"Clase\",\"cererea_omului\":\"pune clasa 5 la grinzi\",\"pasi\":[\"schimb clasa\"],\"tipuri\":[\"clasa\"],\"max_elemente\":5";
            var pr = Mediu.Ruleaza("plan", "{" + plan + "}");
            Assert.Equal(false, pr["aprobat"]);
            // Sending the code with consent "da" throws, so no plan is approved.
            Assert.Throws<InvalidOperationException>(() => Mediu.Ruleaza("plan", "{\"propunere\":\"" + pr["propunere"] + "\",\"acord\":\"da\"}"));
            // Approval repeats the plan fields together with the proposal code and consent "chat";
            // the result carries the plan id.
            var ap = Mediu.Ruleaza("plan", "{" + plan + ",\"propunere\":\"" + pr["propunere"] + "\",\"acord\":\"chat\"}");
            var id = (string)ap["plan"];

            var inPlan = Mediu.Ruleaza("modifica", "{\"plan\":\"" + id + "\",\"operatii\":[{\"tip\":\"clasa\",\"valoare\":\"5\",\"guiduri\":[\"" + B1 + "\"]}]}");
            Assert.Equal(true, inPlan["in_plan"]);
            Assert.Equal(true, inPlan["modificat"]);
            Assert.Equal("5", ((System.Collections.Generic.Dictionary<string, object>)Mediu.Ruleaza("elemente", "{\"guiduri\":[\"" + B1 + "\"]}").L("elemente")[0])["clasa"]);

            // "profil" is not a plan type, so the change is refused without an exception and the
            // reason comes back in in_afara_planului.
            var afara = Mediu.Ruleaza("modifica", "{\"plan\":\"" + id + "\",\"operatii\":[{\"tip\":\"profil\",\"valoare\":\"HEA200\",\"guiduri\":[\"" + B1 + "\"]}]}");
            Assert.Equal(false, afara["modificat"]);
            Assert.Contains("nu erau în plan", (string)afara["in_afara_planului"]);

            var inch = Mediu.Ruleaza("plan_incheie", "{\"plan\":\"" + id + "\"}");
            Assert.Equal(true, inch["incheiat"]);
            // Only B1 was changed under the plan, so one element counts as used; the refused
            // profile change adds nothing.
            Assert.Equal(1.0, inch["elemente_folosite"]);
            // Closing an already closed plan returns false rather than throwing.
            Assert.Equal(false, Mediu.Ruleaza("plan_incheie", "{\"plan\":\"" + id + "\"}")["incheiat"]);
        }

        [Fact]
        public void Opreste_planul_viu_iar_Acopera_il_refuza()
        {
            var plan = "\"titlu\":\"Faze\",\"cererea_omului\":\"muta in faza 2\",\"pasi\":[\"mut\"],\"tipuri\":[\"faza\"]";
            var pr = Mediu.Ruleaza("plan", "{" + plan + "}");
            var id = (string)Mediu.Ruleaza("plan", "{" + plan + ",\"propunere\":\"" + pr["propunere"] + "\",\"acord\":\"chat\"}")["plan"];
            var m = TeklaConexiune.Model;
            // Acopera checks the plan id and operation types against the live plan, and Descriere
            // starts with the quoted title.
            Assert.True(Plan.Acopera(m, id, new[] { "faza" }, out _));
            Assert.StartsWith("„Faze”", Plan.Descriere());

            // Opreste returns true only when it stops a live plan; afterwards Acopera gives the
            // reason, a second stop returns false and Descriere is empty.
            Assert.True(Plan.Opreste());
            Assert.False(Plan.Acopera(m, id, new[] { "faza" }, out var motiv));
            Assert.Equal("planul nu mai e activ", motiv);
            Assert.False(Plan.Opreste());
            Assert.Equal("", Plan.Descriere());
        }

        [Fact]
        public void PeGlobal_pune_la_loc_planul_omului_si_dupa_o_eroare_iar_setari_il_arata()
        {
            var m = TeklaConexiune.Model;
            var wp = m.GetWorkPlaneHandler();
            // The user's plane has its origin at x = 1000 mm and its x axis along global y.
            wp.SetCurrentTransformationPlane(new TransformationPlane(new Point(1000, 0, 0), new Vector(0, 1, 0), new Vector(-1, 0, 0)));
            double OrigineX() => wp.GetCurrentTransformationPlane().TransformationMatrixToGlobal.Transform(new Point(0, 0, 0)).X;
            Assert.Throws<InvalidOperationException>(() => TeklaConexiune.PeGlobal<int>(m, () =>
            {
                // Inside PeGlobal the global plane is current, so the origin reads 0.
                Assert.Equal(0, OrigineX());
                throw new InvalidOperationException("cade");
            }));
            // After the exception propagates, the user's plane is back and the origin reads 1000
            // again.
            Assert.Equal(1000, OrigineX());
            // setari arata planul omului: originea in m, axele ca directii
            var plan = Mediu.Ruleaza("setari").O("plan_de_lucru");
            // The 1000 mm origin is reported as 1.0 m, and the axes are unit directions.
            Assert.Equal(new object[] { 1.0, 0.0, 0.0 }, plan.L("origine_m"));
            Assert.Equal(new object[] { 0.0, 1.0, 0.0 }, plan.L("axa_x"));
            Assert.Equal(false, plan["global"]);
            // Restores the global plane before the test ends.
            wp.SetCurrentTransformationPlane(new TransformationPlane());
        }
    }
}
