/*
 * Checks the Loc localization service: switching between ru and en, the notifications that
 * bindings rely on, and text for every key in both languages. Keys are collected by scanning the
 * .cs and .xaml files under src/ for the call forms the app uses. Each key is then looked up in
 * both languages, and the {n} placeholders of the two texts are compared. The tests end by setting
 * the language back to ru.
 */
using System.ComponentModel;
using System.Text.RegularExpressions;
using MiroNor.App.Services;
using Xunit;

namespace MiroNor.Tests;

public class LocTests
{
    [Fact]
    public void Switching_language_rewords_and_notifies_the_bindings()
    {
        // Starting from ru makes the switch to en a real change, so LanguageChanged fires exactly
        // once.
        Loc.I.SetLanguage("ru");
        var raised = new List<string?>();
        PropertyChangedEventHandler onProp = (_, e) => raised.Add(e.PropertyName);
        int events = 0;
        Action onLang = () => events++;
        Loc.I.PropertyChanged += onProp;
        Loc.LanguageChanged += onLang;
        try
        {
            Assert.Equal("Вкл", Loc.T("state_on"));
            Loc.I.SetLanguage("en");
            Assert.Equal("en", Loc.I.Current);
            Assert.Equal("On", Loc.T("state_on"));
            Assert.Equal("On", Loc.I["state_on"]);
            Assert.Contains("Item[]", raised);   // what Binding("[key]") listens to
            // Only the switch from ru to en counts as an event.
            Assert.Equal(1, events);
            Loc.I.SetLanguage("xx");              // unknown: nothing changes
            Assert.Equal("en", Loc.I.Current);
            Assert.Equal(1, events);
        }
        finally
        {
            Loc.I.PropertyChanged -= onProp;
            Loc.LanguageChanged -= onLang;
            // The handlers are removed before the reset to ru, so the reset raises nothing into
            // this test.
            Loc.I.SetLanguage("ru");
        }
    }

    /// <summary>Every key the code passes to Loc.T / Loc.I[...] / Tr / TrText / {local:Tr}, read from src/.</summary>
    private static IEnumerable<string> UsedKeys()
    {
        // Five levels up from the test output folder
        // (tests/MiroNor.Tests/bin/<config>/<framework>) is the repository root.
        var src = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../src"));
        var keys = new HashSet<string>();
        foreach (var file in Directory.EnumerateFiles(src, "*.*", SearchOption.AllDirectories)
                     .Where(f => (f.EndsWith(".cs") || f.EndsWith(".xaml")) && !f.Contains("/obj/") && !f.Contains("/bin/")))
        {
            var text = File.ReadAllText(file);
            // For " Tr(", only the last string literal in the arguments is taken as the key. For
            // the other openers, every quoted lowercase identifier of two or more characters
            // counts as a key.
            foreach (var opener in new[] { "Loc.T(", "Loc.I[", "TrText(", " Tr(" })
                foreach (var args in CallArgs(text, opener))
                    foreach (Match m in Regex.Matches(opener == " Tr(" ? Regex.Match(args, "\"[^\"]*\"\\s*$").Value : args, "\"([a-z][a-z0-9_]*[a-z0-9])\""))
                        keys.Add(m.Groups[1].Value);
            // Picks up keys used through the XAML markup extension form {local:Tr key}.
            foreach (Match m in Regex.Matches(text, @"\{local:Tr (\w+)\}")) keys.Add(m.Groups[1].Value);
        }
        // Theme keys are not written out in full in the code. They are recovered from ThemeManager
        // entries of the form ["name"] = ("#…, so ["violet"] yields theme_violet.
        foreach (Match m in Regex.Matches(File.ReadAllText(Path.Combine(src, "MiroNor.App/Services/ThemeManager.cs")), "\\[\"(\\w+)\"\\] = \\(\"#"))
            keys.Add("theme_" + m.Groups[1].Value);
        return keys;
    }

    private static IEnumerable<string> CallArgs(string text, string opener)
    {
        // For each occurrence of the opener, scans forward with depth starting at 1, counting (
        // and [ up and ) and ] down until depth reaches 0. The slice ends just before the matching
        // closer. Example: in Loc.T(a[0]), the arguments returned are a[0].
        for (int i = text.IndexOf(opener, StringComparison.Ordinal); i >= 0; i = text.IndexOf(opener, i + 1, StringComparison.Ordinal))
        {
            int depth = 1, k = i + opener.Length;
            for (; k < text.Length && depth > 0; k++)
                depth += text[k] is '(' or '[' ? 1 : text[k] is ')' or ']' ? -1 : 0;
            yield return text[(i + opener.Length)..(k - 1)];
        }
    }

    [Fact]
    public void Every_key_in_the_code_has_text_in_both_languages_with_the_same_arguments()
    {
        var keys = UsedKeys().ToList();
        // These guard against the scan quietly finding too few keys.
        Assert.Contains("paywall_cta", keys);
        Assert.Contains("theme_violet", keys);
        Assert.Contains("auth_email", keys);
        try
        {
            foreach (var key in keys)
            {
                Loc.I.SetLanguage("ru");
                var ru = Loc.T(key);
                Loc.I.SetLanguage("en");
                var en = Loc.T(key);
                // A lookup that returns the key itself counts as missing text.
                Assert.True(ru != key && en != key, $"no text for '{key}'");
                // Placeholders are compared as sorted sets of distinct indexes, so order and
                // repetition may differ between languages. For example, "{1} {0}" and "{0}, {1},
                // {0}" both give "0,1".
                Assert.Equal(Placeholders(ru), Placeholders(en));
            }
        }
        finally { Loc.I.SetLanguage("ru"); }
    }

    private static string Placeholders(string s) =>
        string.Join(",", Regex.Matches(s, @"\{(\d+)\}").Select(m => m.Groups[1].Value).Distinct().OrderBy(x => x));

    [Fact]
    public void Keys_with_arguments_format_in_both_languages()
    {
        try
        {
            Loc.I.SetLanguage("ru");
            // season_prog takes the season, the current tier, the tier count and the XP, in that
            // order.
            Assert.Equal("Сезон S1: ступень 2 из 5 · 120 XP", string.Format(Loc.T("season_prog"), "S1", 2, 5, 120));
            Loc.I.SetLanguage("en");
            Assert.Equal("Season S1: tier 2 of 5 · 120 XP", string.Format(Loc.T("season_prog"), "S1", 2, 5, 120));
            Assert.Equal("30 XP to level 3", string.Format(Loc.T("level_tonext"), 30, 3));
        }
        finally { Loc.I.SetLanguage("ru"); }
    }
}
