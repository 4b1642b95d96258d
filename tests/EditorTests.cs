/*
 * Integration tests that load the example page from a shared running site and check the editor
 * markup it renders. Two small regex helpers pull attribute and hidden-field values out of the raw
 * HTML. One test posts the form back with a new document, and another starts a second site whose
 * evaluation date lies in the past.
 */
using System;
using System.Collections.Specialized;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace CalvoTia.WebTeh.Tests
{
    public class EditorTests : IClassFixture<ExampleSite>
    {
        readonly ExampleSite site;

        public EditorTests(ExampleSite site)
        {
            this.site = site;
        }

        /// <summary>
        /// Returns the HTML-decoded value of the first ` name="..."` in the page and fails the test
        /// if there is none. The name is spliced in as regex text, so callers can pass a longer
        /// pattern such as `id="__VIEWSTATE" value`.
        /// </summary>
        static string Attribute(string page, string name)
        {
            Match m = Regex.Match(page, "\\s" + name + "=\"([^\"]*)\"");
            Assert.True(m.Success, name + " is missing");
            return WebUtility.HtmlDecode(m.Groups[1].Value);
        }

        /// <summary>
        /// Unlike Attribute, this asserts nothing and does not HTML-decode. A failed match yields
        /// an empty string.
        /// </summary>
        static string Hidden(string page, string name)
        {
            return Regex.Match(page, "<input type=\"hidden\" name=\"" + name + "\" id=\"" + name + "\" value=\"([^\"]*)\"").Groups[1].Value;
        }

        [Fact]
        public void PageRendersTheEditorWithItsOptionsAndScript()
        {
            string page = site.Get();

            Assert.Contains("<script src=\"terh28.js\"></script>", page);
            Assert.Contains("<canvas id=\"Editor\" width=\"500\" height=\"500\"", page);
            // Attribute returns the first style attribute in the page, so this checks whichever
            // element comes first with one.
            Assert.Equal("position:relative; left:10px; top:10px; z-index:1; border:2px solid gray; ", Attribute(page, "style"));
            string[,] options = {
                { "word-wrap", "true" }, { "page-mode", "true" }, { "print-view-mode", "true" },
                { "fitted-view", "false" }, { "show-menu", "false" }, { "show-status-bar", "true" },
                { "show-ruler", "false" }, { "show-vert-ruler", "true" }, { "show-tool-bar", "true" },
                { "border-margin", "true" }, { "rtf-output", "false" }, { "vert-scroll-bar", "true" },
                { "horz-scroll-bar", "true" }, { "spell-time-dict-path", "" } };
            // GetLength(0) counts rows, so each of the 14 option pairs is checked as a data-
            // attribute.
            for (int i = 0; i < options.GetLength(0); i++)
                Assert.Equal(options[i, 1], Attribute(page, "data-" + options[i, 0]));
            Assert.Contains("<input type=\"hidden\" name=\"hdn_Editor\" id=\"hdn_Editor\"", page);
            Assert.Contains("var Editor=TerInit('Editor');", page);
            Assert.Contains("if (ControlCreated!=undefined) ControlCreated(Editor);", page);
            Assert.Contains("function SaveEditor() {", page);
        }

        [Fact]
        public void DocumentGoesOutAndComesBackOnPostback()
        {
            string page = site.Get();
            // The same document is expected both in the canvas data-data attribute and in the
            // hidden field the page posts back.
            Assert.Equal(@"He said \'22hello\'22.", Attribute(page, "data-data"));
            Assert.Equal(@"He said \'22hello\'22.", Hidden(page, "hdn_Editor"));

            // The view state and event validation from the first response are sent back so the
            // server accepts the postback. Save names the button, and hdn_Editor carries the new
            // document with quotes, CRLF and a bare LF.
            var form = new NameValueCollection {
                { "__VIEWSTATE", Attribute(page, "id=\"__VIEWSTATE\" value") },
                { "__EVENTVALIDATION", Attribute(page, "id=\"__EVENTVALIDATION\" value") },
                { "Save", "Save" },
                { "hdn_Editor", "New \"doc\"\r\nline 2\nline 3" } };
            string back;
            using (var web = new WebClient())
                back = Encoding.UTF8.GetString(web.UploadValues(site.PageUrl, form));

            // Each quote comes back as \'22, the CRLF comes back as \sscrlf and a space, and the
            // LF comes back as \sslf and a space.
            string sent = @"New \'22doc\'22\sscrlf line 2\sslf line 3";
            Assert.Equal(sent, Attribute(back, "data-data"));
            Assert.Equal(sent, Hidden(back, "hdn_Editor"));
        }

        [Fact]
        public void EvaluationLicenceRunsFifteenDaysThenLocksTheEditor()
        {
            string page = site.Get();
            Assert.Equal("false", Attribute(page, "data-read-only-mode"));
            Assert.Contains("Licence status: 1", page);

            // A separate site whose seeded evaluation date is 20 days back. Its own process and
            // home folder are removed on dispose.
            using (var expired = new ExampleSite(DateTime.Today.AddDays(-20)))
            {
                page = expired.Get();
                Assert.Equal("true", Attribute(page, "data-read-only-mode"));
                Assert.Equal(@"{\rtf1 \b Editor eval expired, editing disabled\b0}", Attribute(page, "data-data"));
                Assert.Contains("Licence status: 4", page);
            }
        }
    }
}
