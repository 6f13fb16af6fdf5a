/*
 * Checks that the report page template splits where the data goes, and that every r_ string name
 * the page uses has a localized value in each language.
 */
using System.Text.RegularExpressions;
using Xunit;

// Loc's language is process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DiskReport.Tests;

public class ReportTemplateTests
{
    [Fact]
    public void Template_splits_at_data_with_the_head_placeholders()
    {
        var (head, tail) = HtmlTemplate.Get();
        Assert.Contains("__TITLE__", head);
        Assert.Contains("__LANG__", head);
        Assert.Contains("__FAVICON__", head);
        // The head stops right after the data variable's assignment, so the report's data is
        // written between head and tail.
        Assert.EndsWith("const D = ", head);
        Assert.DoesNotContain("__DATA__", tail);
        Assert.Contains("</html>", tail);
    }

    [Theory]
    [InlineData("zh-TW")]
    [InlineData("en")]
    public void Every_report_string_the_page_reads_is_provided(string lang)
    {
        var (head, tail) = HtmlTemplate.Get();
        Loc.SetLang(lang);
        try
        {
            var strings = Loc.ReportStrings();
            // Each r_ name found anywhere in the page must be a key for the current language.
            foreach (Match m in Regex.Matches(head + tail, @"\b(r_[a-z_]+)\b"))
                Assert.True(strings.ContainsKey(m.Groups[1].Value), m.Groups[1].Value);
        }
        finally { Loc.SetLang("zh-TW"); }
    }
}
