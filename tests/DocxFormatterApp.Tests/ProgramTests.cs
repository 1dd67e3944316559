/*
 * Runs the built formatter as a separate dotnet process, feeds its prompts on standard input, and
 * checks the transcript it prints and sometimes the DOCX it writes. Each test builds a temporary
 * document from paragraphs made by P and Docx. It formats that document through RunProgram and
 * Format, which cut the transcript out of standard output, and compares the result with text
 * assembled by Block. The assembly attribute makes the tests run one at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Xunit;

// While the Word stand-in runs, every other run of the program would first be asked to close it.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DocxFormatterApp.Tests
{
    /// <summary>
    /// Runs the built program as a user does, answering its prompts on standard input.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// Target of the "rTopic" relationship that Docx adds to every document; the first test
        /// checks that the output title link still resolves to it.
        /// </summary>
        const string TopicUrl = "https://example.com/topic";
        static readonly Color Green = new Color { Val = "00B050" };

        /// <summary>
        /// Run properties are created only when a size or color is given, so a plain call yields an
        /// unformatted run. The color is cloned because an OpenXml element can have only one
        /// parent, which lets Green be reused across calls.
        /// </summary>
        static Paragraph P(string text, string size = null, Color color = null, string style = null)
        {
            var run = new Run(new Text(text));
            if (size != null || color != null)
                run.RunProperties = new RunProperties(color?.CloneNode(true), size == null ? null : new FontSize { Val = size });
            var para = new Paragraph(run);
            if (style != null)
                para.PrependChild(new ParagraphProperties(new ParagraphStyleId { Val = style }));
            return para;
        }

        /// <summary>
        /// Every document gets the "rTopic" hyperlink relationship and two paragraph styles, so the
        /// style ids used by P resolve to the names "heading 1" and "Intense Quote".
        /// </summary>
        static string Docx(params Paragraph[] paragraphs)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".docx");
            using (var doc = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
            {
                var main = doc.AddMainDocumentPart();
                main.Document = new Document(new Body(paragraphs));
                main.AddHyperlinkRelationship(new Uri(TopicUrl), true, "rTopic");
                main.AddNewPart<StyleDefinitionsPart>().Styles = new Styles(
                    new Style(new StyleName { Val = "heading 1" }) { StyleId = "Heading1", Type = StyleValues.Paragraph },
                    new Style(new StyleName { Val = "Intense Quote" }) { StyleId = "IntenseQuote", Type = StyleValues.Paragraph });
            }
            return path;
        }

        /// <summary>
        /// Standard error is drained in the background so the child cannot stall on a full pipe.
        /// Closing standard input after the last answer means any further read gets end of input.
        /// Only then is standard output read to the end.
        /// </summary>
        static string RunProgram(params string[] answers)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "DocxFormatterApp.dll"));
            using var program = Process.Start(start);
            // The final Console.ReadKey throws on piped input; its trace goes to standard error.
            _ = program.StandardError.ReadToEndAsync();
            program.StandardInput.Write(string.Join("\n", answers) + "\n");
            program.StandardInput.Close();
            string printed = program.StandardOutput.ReadToEnd();
            program.WaitForExit();
            return printed;
        }

        // Formats the input and returns the transcript it printed and the output DOCX path.
        static (string text, string output) Format(string input, string name, string order)
        {
            // The answers are given in prompt order: input path, output path, name, then sort
            // order.
            string output = input + ".out.docx";
            string printed = RunProgram(input, output, name, order);
            const string marker = "DEBUG: Formatted Content:\n";
            // The transcript starts right after the marker. The assert on end prints the whole
            // output if the completion line never appears.
            int start = printed.IndexOf(marker) + marker.Length;
            int end = printed.IndexOf("Document formatting complete.");
            Assert.True(end > 0, printed);
            // Console.WriteLine adds one newline after the transcript.
            return (printed.Substring(start, end - start - 1), output);
        }

        /// <summary>
        /// Arguments must come in label/text pairs. Block("T", "A:", "x") gives "Topic Title:
        /// T\n\nA:\nx\n\n" followed by 40 dashes and "\n\n". The two spaces after the colon are
        /// part of the expected text.
        /// </summary>
        static string Block(string title, params string[] labelsAndTexts)
        {
            string text = "Topic Title:  " + title + "\n\n";
            for (int i = 0; i < labelsAndTexts.Length; i += 2)
                text += labelsAndTexts[i] + "\n" + labelsAndTexts[i + 1] + "\n\n";
            return text + new string('-', 40) + "\n\n";
        }

        [Fact]
        public void FormatsADiscussionAndLinksItsTitle()
        {
            // Text before the first title and after "Done!" must not appear in the transcript. The
            // hyperlink paragraph supplies the title.
            string input = Docx(
                P("Intro text"),
                new Paragraph(new Hyperlink(new Run(new Text("Topic one"))) { Id = "rTopic" }),
                P("Quoted passage", size: "32"),
                P("First reply"),
                P("Second reply"),
                P("Styled quote", style: "IntenseQuote"),
                P("Last reply"),
                P("Done!"),
                P("Dropped line"));

            // An empty name makes the program use "Ixviro" in its labels.
            var (text, output) = Format(input, "", "D");

            Assert.Equal(Block("Topic one", "Someone wrote:", "Quoted passage", "Ixviro replied:", "First reply\nSecond reply",
                "Quote:", "Styled quote", "Ixviro said:", "Last reply"), text);
            using var doc = WordprocessingDocument.Open(output, false);
            var main = doc.MainDocumentPart;
            // The output must keep the title as a hyperlink whose relationship still points to
            // TopicUrl.
            var title = main.Document.Body.Elements<Paragraph>().Single(p => p.InnerText.StartsWith("Topic Title:"));
            Assert.Equal("Topic Title:  Topic one", title.InnerText);
            string relId = title.Descendants<Hyperlink>().Single().Id;
            Assert.Equal(TopicUrl, main.HyperlinkRelationships.Single(r => r.Id == relId).Uri.OriginalString);
        }

        [Fact]
        public void AscendingOrderReversesBlocksUnderTheGivenName()
        {
            string input = Docx(P("Newer", color: Green), P("Asked", size: "28"), P("Reply one"), P("Older", color: Green), P("Reply two"));

            // With order "A", the block whose title comes later in the document is printed first.
            var (text, _) = Format(input, "Sam", "A");

            Assert.Equal(Block("Older", "Sam said:", "Reply two") +
                Block("Newer", "Someone wrote:", "Asked", "Sam replied:", "Reply one"), text);
        }

        [Fact]
        public void EachTitleRuleStartsABlockAndABlankParagraphKeepsRepliesApart()
        {
            // A HYPERLINK field title is taken from the field code's trailing text, "Field title",
            // not from the displayed "shown".
            var field = new Paragraph(
                new Run(new FieldChar { FieldCharType = FieldCharValues.Begin }),
                new Run(new FieldCode(" HYPERLINK \"https://example.com/field\" \\h Field title ")),
                new Run(new FieldChar { FieldCharType = FieldCharValues.Separate }),
                new Run(new Text("shown")),
                new Run(new FieldChar { FieldCharType = FieldCharValues.End }));
            // Covers four ways of marking a title: a plain color, a theme accent color, the
            // Heading1 style and a HYPERLINK field. The empty paragraph between Reply c and Reply
            // d splits them into two separate replies.
            string input = Docx(
                P("Green title", color: Green), P("Reply a"),
                P("Accent title", color: new Color { Val = "9BBB59", ThemeColor = ThemeColorValues.Accent3 }), P("Reply b"),
                P("Heading title", style: "Heading1"), P("Reply c"), new Paragraph(), P("Reply d"),
                field, P("Asked", size: "28"), P("Reply e"));

            var (text, _) = Format(input, "", "D");

            Assert.Equal(Block("Green title", "Ixviro said:", "Reply a") +
                Block("Accent title", "Ixviro said:", "Reply b") +
                Block("Heading title", "Ixviro said:", "Reply c", "Ixviro said:", "Reply d") +
                Block("Field title", "Someone wrote:", "Asked", "Ixviro replied:", "Reply e"), text);
        }

        [Fact]
        public void QuoteSizeIsTheLargerOfTheTwoCommonestBodySizes()
        {
            // Body sizes: 24 three times, 28 twice, 32 once, so quotes are 28 and larger.
            string input = Docx(P("Title", color: Green), P("Quote a", size: "28"), P("Reply a"),
                P("Quote b", size: "32"), P("Reply b"), P("Quote c", size: "28"), P("Reply c"));

            var (text, _) = Format(input, "", "D");

            Assert.Equal(Block("Title", "Someone wrote:", "Quote a", "Ixviro replied:", "Reply a", "Quote:", "Quote b",
                "Ixviro said:", "Reply b", "Quote:", "Quote c", "Ixviro said:", "Reply c"), text);

            // With one body size there are no quotes by size.
            (text, _) = Format(Docx(P("Title", color: Green), P("Reply a"), P("Reply b")), "", "D");

            Assert.Equal(Block("Title", "Ixviro said:", "Reply a\nReply b"), text);
        }

        [Fact]
        public void ClosesRunningWordOnYesThenReportsAMissingInput()
        {
            string root = AppContext.BaseDirectory;
            // Walks up from the build directory until it finds the folder that holds the stub
            // programs.
            while (!Directory.Exists(Path.Combine(root, "stubs")))
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            using var word = Process.Start(Path.Combine(root, "stubs", "WINWORD"));
            try
            {
                string missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".docx");
                // "y" answers the close prompt; the input path then points to a file that was
                // never created.
                string printed = RunProgram("y", missing, missing + ".out.docx", "", "D");

                Assert.Contains("Closed all WINWORD processes.", printed);
                Assert.Contains("Input file does not exist.", printed);
                Assert.False(File.Exists(missing + ".out.docx"));
                // Allows up to five seconds for the stub to end, which confirms the program closed
                // it.
                Assert.True(word.WaitForExit(5000));
            }
            finally
            {
                // Killing the stub here keeps a failed assertion from leaving it running into
                // later tests.
                if (!word.HasExited)
                    word.Kill();
            }
        }
    }
}
