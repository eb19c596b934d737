using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Xunit;

namespace BriveTro.Tekla.Tests
{
    public class JsonTeste
    {
        [Fact]
        public void Ce_scrie_JsonScriitor_citeste_JsonCititor()
        {
            var cultura = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("ro-RO");   // virgula zecimala: JSON-ul ramine cu punct
            try
            {
                var json = new JsonScriitor().Obiect().Text("t", "a\"b\\c\n\u0001ăîș").Intreg("i", 42).Numar("n", 2.345678, 2).Bool("b", true)
                    .Cheie("l").Lista().Text("x").Numar(1.5, 1).Nul().Obiect().Text("k", null!).GataObiect().GataLista().GataObiect().ToString();
                Assert.Equal("{\"t\":\"a\\\"b\\\\c\\n\\u0001ăîș\",\"i\":42,\"n\":2.35,\"b\":true,\"l\":[\"x\",1.5,null,{\"k\":null}]}", json);

                var d = JsonCititor.Obiect(" " + json + "\n");
                Assert.Equal("a\"b\\c\n\u0001ăîș", d["t"]);
                Assert.Equal(42, JsonCititor.Intreg(d, "i"));
                Assert.Equal("2.35", JsonCititor.Text(d, "n"));
                Assert.Null(JsonCititor.Intreg(d, "n"));          // nu e intreg
                Assert.True(JsonCititor.Bool(d, "b"));
                Assert.Null(JsonCititor.Bool(d, "t"));
                Assert.Equal("", JsonCititor.Text(d, "lipsa"));
                var l = (List<object>)d["l"];
                Assert.Equal(1.5, l[1]);
                Assert.Null(l[2]);
                Assert.Equal("", JsonCititor.Text((Dictionary<string, object>)l[3], "k"));
                Assert.Equal("é\"", JsonCititor.Text(JsonCititor.Obiect("{\"u\":\"\\u00e9\\\"\"}"), "u"));
            }
            finally { Thread.CurrentThread.CurrentCulture = cultura; }
        }

        [Theory]
        [InlineData("")]
        [InlineData("[1,2]")]
        [InlineData("{\"a\":}")]
        [InlineData("{\"a\":1,}")]
        [InlineData("{\"a\":1} x")]
        [InlineData("{'a':1}")]
        [InlineData("{\"a\":tru}")]
        [InlineData("{\"a\":\"neinchis}")]
        [InlineData("{\"a\":[1 2]}")]
        public void Textul_stricat_da_FormatException(string json)
        {
            Assert.Throws<FormatException>(() => JsonCititor.Obiect(json));
        }
    }
}
