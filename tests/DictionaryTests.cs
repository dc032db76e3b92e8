using System.Diagnostics;
using System.Linq;
using Xunit;

namespace Stavekontrol.Tests
{
    [Collection("UI")]
    public class DictionaryTests
    {
        [Fact]
        public void EmbeddedDictionariesCheckSuggestAndComplete() => TestApp.Ui(() =>
        {
            TrayApp app = TestApp.Start();
            SpellEngine da = app.GetEngine("da-DK");
            foreach (string w in new[] { "hus", "huse", "husene", "gik", "almindelig", "almindeligt", "arbejdsplads", "husbåd", "sommerhus", "sommerferiehus" })
                Assert.True(da.IsCorrect(w), w);
            // COMPOUNDWORDMAX 10: ten parts are a compound, eleven are not
            Assert.True(da.IsCorrect(string.Concat(Enumerable.Repeat("hus", 10))) && !da.IsCorrect(string.Concat(Enumerable.Repeat("hus", 11))));
            foreach (string w in new[] { "huss", "almindeligg", "sommerhuss" })
                Assert.False(da.IsCorrect(w), w);
            // Suggestions are ranked, so the expected word must come first.
            Assert.Equal("hus", da.Suggest("huss", 10)[0].Text);
            Assert.Equal("arbejdsplads", da.Suggest("arbejdesplads", 10)[0].Text);
            Assert.Equal("almindelig", da.Suggest("almindeligg", 10)[0].Text);
            var common = da.CompleteCommon("alm", 50);
            Assert.Contains("almindelig", common);
            // Long completions must share the prefix, be at least 8 characters and not repeat a
            // common completion.
            Assert.All(da.CompleteLong("alm", 8, 50, common), w => Assert.True(w.StartsWith("alm") && w.Length >= 8 && !common.Contains(w)));

            // The timing covers loading both English engines.
            var watch = Stopwatch.StartNew();
            SpellEngine gb = app.GetEngine("en-GB"), us = app.GetEngine("en-US");
            Assert.InRange(watch.ElapsedMilliseconds, 0, 5000);
            Assert.True(gb.IsCorrect("colour") && gb.IsCorrect("organise") && !gb.IsCorrect("color"));
            Assert.True(us.IsCorrect("color") && !us.IsCorrect("colour") && !us.IsCorrect("organise"));
            Assert.Contains("receive", us.Suggest("recieve", 10).Select(s => s.Text));
            TestApp.Exit(app);
        });
    }
}
