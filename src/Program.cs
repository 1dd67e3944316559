/*
 * Reads a word-processing document, groups its paragraphs into titled conversation blocks, and
 * writes them out as a new, plainly formatted document. Main asks for the paths, a reply name and
 * an order. It then calls DetectQuoteFontSize to pick a font-size threshold, ProcessDocument to
 * build blocks using that threshold, BuildFormattedContent to render the blocks as text, and
 * CreateOutputDocx to turn that text back into paragraphs. The two reading passes each open the
 * input themselves and share only the threshold value. The output step depends on the rendered
 * text and the block list lining up, since the n-th title line takes its link from the n-th block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace DocxFormatterApp
{
    class Program
    {
        /// <summary>
        /// Lower-case six-digit hex colours that count as green; IsGreenParagraph trims and
        /// lower-cases a colour value before the lookup, so "00B050" also matches.
        /// </summary>
        private static readonly HashSet<string> GreenHexCodes = new HashSet<string>
    {
        "008000", "00aa00", "00ff00", "008b00", "00b050"
    };

        /// <summary>
        /// Runs the whole interactive flow. An exception thrown while reading, processing or
        /// writing is caught and shown as one message, and then the console waits for a key before
        /// exiting.
        /// </summary>
        static void Main(string[] args)
        {
            // Looks for running processes named WINWORD, so that files they may hold open can be
            // released before the input is opened or the output is deleted.
            Process[] wordProcs = Process.GetProcessesByName("WINWORD");
            if (wordProcs.Length > 0)
            {
                Console.WriteLine("Warning: Microsoft Word appears to be running. Please save your work and close Word before proceeding.");
                Console.Write("Force close Word now? (Y/N): ");
                string response = Console.ReadLine();
                // Only "y", in any case and with surrounding spaces, kills the processes; any
                // other answer leads to a manual wait instead.
                if (response.Trim().ToLower() == "y")
                {
                    foreach (Process proc in wordProcs)
                    {
                        try
                        {
                            // Each process is killed inside its own try, so one failure is
                            // reported and the loop goes on to the rest.
                            proc.Kill();
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("Could not close process: " + ex.Message);
                        }
                    }
                    Console.WriteLine("Closed all WINWORD processes.");
                }
                else
                {
                    Console.WriteLine("Please close Word manually and then press any key to continue.");
                    Console.ReadKey();
                }
            }

            try
            {
                Console.Write("Enter the path of the original DOCX file: ");
                string inputPath = Console.ReadLine();
                // A missing input ends the program here, before the output prompt and without the
                // final key wait, because this return leaves Main from inside the try.
                if (!File.Exists(inputPath))
                {
                    Console.WriteLine("Input file does not exist.");
                    return;
                }

                Console.Write("Enter the output DOCX file path: ");
                // The output path is not checked here; CreateOutputDocx deletes any existing file
                // at that path before it creates the new one.
                string outputPath = Console.ReadLine();

                Console.Write("Enter the username for replies (default is 'Ixviro'): ");
                string replyUsername = Console.ReadLine();
                // A blank or whitespace-only answer falls back to the default reply name.
                if (string.IsNullOrWhiteSpace(replyUsername))
                    replyUsername = "Ixviro";

                Console.WriteLine("The document's entries are currently from newest (top) to oldest (bottom).");
                Console.WriteLine("Would you like to keep that order (D for descending),");
                Console.WriteLine("or reverse it so oldest is at the top (A for ascending)?");
                Console.Write("Enter 'A' (ascending) or 'D' (descending): ");
                // Anything other than "A" after trimming and upper-casing, an empty answer
                // included, keeps the descending order.
                string ascOrDesc = Console.ReadLine().Trim().ToUpper();

                // Detect quote (large) font size
                int dynamicLargeSize = DetectQuoteFontSize(inputPath);
                // Sizes are in half-points throughout, so 24 means 12 pt.
                Console.WriteLine($"DEBUG: Detected quote (large) font size = {dynamicLargeSize} (half-points).");

                // Process the doc using the detected size
                List<ConversationBlock> blocks = ProcessDocument(inputPath, dynamicLargeSize);
                Console.WriteLine($"DEBUG: ProcessDocument returned {blocks.Count} block(s).");

                // Reverse if ascending
                if (ascOrDesc == "A")
                {
                    // Only the order of the blocks is reversed, while contributions inside each
                    // block keep document order. The same reversed list goes to both rendering and
                    // writing, so title lines and block links stay paired by index.
                    blocks.Reverse();
                    Console.WriteLine("Reversed blocks so oldest is first (ascending order).");
                }
                else
                {
                    Console.WriteLine("Keeping newest first (descending order).");
                }

                // Build the formatted text
                string formattedContent = BuildFormattedContent(blocks, replyUsername);
                Console.WriteLine("DEBUG: Formatted Content:");
                Console.WriteLine(formattedContent);

                // Write to new DOCX
                CreateOutputDocx(outputPath, blocks, formattedContent);
                Console.WriteLine("Document formatting complete. Check the output file.");
            }
            catch (Exception ex)
            {
                Console.WriteLine("An error occurred: " + ex.Message);
            }
            Console.WriteLine("Press any key to exit...");
            Console.ReadKey();
        }

        /*
         * ------------------------------------------------------------------
         * Detect Quote Font Size
         * ------------------------------------------------------------------
         * 
         * This method scans every non-empty paragraph in the document and skips:
         *   1) Title paragraphs (green or containing a hyperlink).
         *   2) Paragraphs that start with "Done!".
         * 
         * For the remaining paragraphs, the dominant font size is determined and
         * the number of times each font size appears is counted.
         * 
         * If there are two or more sizes, the larger of the two most frequent
         * sizes becomes the "quote font size". If there is only one size, no
         * body paragraph is a quote by size, so one half-point above it is
         * returned. Without any candidate, 26 half-points is used.
         * 
         * ------------------------------------------------------------------
         */

        private static int DetectQuoteFontSize(string inputPath)
        {
            // We count the dominant font sizes among body paragraphs.
            // Key = font size, Value = number of appearances.
            Dictionary<int, int> bodySizes = new Dictionary<int, int>();

            // Opens the input read-only for this counting pass; ProcessDocument opens the file
            // again later.
            using (var wordDoc = WordprocessingDocument.Open(inputPath, false))
            {
                MainDocumentPart mainPart = wordDoc.MainDocumentPart;
                // Descendants walks every paragraph in document order, including paragraphs nested
                // inside tables.
                var paragraphs = mainPart.Document.Descendants<Paragraph>();

                foreach (var para in paragraphs)
                {
                    string text = para.InnerText;
                    if (string.IsNullOrWhiteSpace(text))
                        continue;

                    // Green or hyperlinked paragraphs are titles
                    string linkUrl = GetFirstHyperlinkWithText(para, mainPart).url;
                    // Titles are left out so their size does not compete with body and quote
                    // sizes; the same green-or-link test starts a new block in ProcessDocument.
                    bool isTitle = IsGreenParagraph(para, wordDoc) || !string.IsNullOrEmpty(linkUrl);

                    // Exclude Done lines
                    bool startsWithDone = text.TrimStart().StartsWith("Done!", StringComparison.OrdinalIgnoreCase);

                    if (isTitle || startsWithDone)
                        continue;

                    // A paragraph with no size on its runs or its style counts as 24, so
                    // default-sized text still adds to the tally.
                    int dom = GetDominantFontSize(para, wordDoc);
                    if (dom <= 0)
                        continue;

                    // Adds the size with a count of zero on first sight, then increments it; for
                    // example, three paragraphs at 24 give bodySizes[24] = 3.
                    if (!bodySizes.ContainsKey(dom))
                        bodySizes[dom] = 0;
                    bodySizes[dom]++;
                }
            }

            // If we never found any candidate, fallback to 26
            if (bodySizes.Count == 0)
                return 26;

            // Sort by frequency desc, so the most used size is first.
            var sorted = bodySizes.OrderByDescending(kv => kv.Value).Select(kv => kv.Key).ToList();
            // With a single size, for example all 24, the result is 25. ProcessDocument then
            // treats only paragraphs at 25 or more as large.
            if (sorted.Count == 1)
            {
                // Only one size => body text only, so no paragraph reaches the quote size
                return sorted[0] + 1;
            }
            else
            {
                // We have 2+ sizes: the bigger of the two most frequent is the quote size.
                int mostFrequent = sorted[0];
                // OrderByDescending is stable, so sizes with equal counts keep the dictionary's
                // enumeration order when the top two are taken.
                int secondFrequent = sorted[1];

                // Body text is assumed to have two common sizes, with quotes the larger one. For
                // counts {24: 10, 28: 4, 32: 1}, the result is 28.
                return Math.Max(mostFrequent, secondFrequent);
            }
        }

        // Process Document (with dynamic quote size)
        private static List<ConversationBlock> ProcessDocument(string inputPath, int dynamicLargeSize)
        {
            // Blocks are collected in document order. currentBlock is the open block that receives
            // contributions until a "Done!" line, a new title, or the end of the document closes
            // it.
            List<ConversationBlock> blocks = new List<ConversationBlock>();
            ConversationBlock currentBlock = null;
            // Counts every paragraph, blank and skipped ones included. A blank paragraph between
            // two others therefore leaves a gap in ParagraphIndex, which stops MergeContributions
            // from joining them.
            int paragraphCounter = 0;

            using (var wordDoc = WordprocessingDocument.Open(inputPath, false))
            {
                MainDocumentPart mainPart = wordDoc.MainDocumentPart;
                IEnumerable<Paragraph> paragraphs = mainPart.Document.Descendants<Paragraph>();
                // Count() enumerates the paragraphs once just for this message, and the foreach
                // below walks them again.
                Console.WriteLine($"DEBUG: Found {paragraphs.Count()} paragraphs in the document.");

                foreach (Paragraph para in paragraphs)
                {
                    paragraphCounter++;
                    string rawText = para.InnerText.Trim();
                    if (string.IsNullOrEmpty(rawText))
                        continue;

                    // Determine the dominant font size for this paragraph 
                    int fontSize = GetDominantFontSize(para, wordDoc);

                    // With a threshold of 28, paragraphs at 28 or 32 are large and a 24 paragraph
                    // is not.
                    bool isLarge = (fontSize >= dynamicLargeSize);

                    bool isGreen = IsGreenParagraph(para, wordDoc);

                    // True when the applied style's display name contains "quote"; either this or
                    // size alone is enough to make a paragraph a quote.
                    bool isQuoteStyle = IsQuoteStyled(para, wordDoc);

                    // If paragraph is large, or docx style says "quote", we treat as quote
                    // Otherwise we treat it as Ixviro unless it's green or a link => new block
                    bool isQuote = isLarge || isQuoteStyle;

                    // Only the first link in the paragraph is used. linkText is empty for
                    // relationship hyperlinks and holds the trailing text after \h for field
                    // hyperlinks.
                    var (linkUrl, linkText) = GetFirstHyperlinkWithText(para, mainPart);
                    bool hasLink = !string.IsNullOrEmpty(linkUrl);

                    Console.WriteLine($"DEBUG: P{paragraphCounter}: '{rawText}' (Size: {fontSize}, IsLarge(adapt): {isLarge}, QuoteStyle: {isQuoteStyle}, IsGreen: {isGreen}, HasLink: {hasLink})");

                    // Done? Then close current block
                    if (rawText.TrimStart().StartsWith("Done!", StringComparison.OrdinalIgnoreCase))
                    {
                        if (currentBlock != null)
                        {
                            blocks.Add(currentBlock);
                            Console.WriteLine("DEBUG: Separator 'Done!' encountered. Closed current block.");
                        }
                        currentBlock = null;
                        continue;
                    }

                    // Green text or any hyperlink marks a title, and the title paragraph itself
                    // never becomes a contribution.
                    bool startNewBlock = (isGreen || hasLink);
                    if (startNewBlock)
                    {
                        if (currentBlock != null)
                        {
                            blocks.Add(currentBlock);
                            Console.WriteLine($"DEBUG: Completed block. New title trigger => '{rawText}'");
                        }
                        // Text taken from the field's \h part wins when present; otherwise the
                        // whole trimmed paragraph text becomes the title.
                        string chosenTitle = string.IsNullOrWhiteSpace(linkText) ? rawText : linkText.Trim();
                        currentBlock = new ConversationBlock
                        {
                            TopicTitle = chosenTitle,
                            TopicLink = linkUrl ?? ""
                        };
                        Console.WriteLine($"DEBUG: Started new block. Title='{currentBlock.TopicTitle}', Link='{currentBlock.TopicLink}'");
                        continue;
                    }

                    // If we have no current block, paragraphs are ignored (since we skip "intro")
                    if (currentBlock == null)
                    {
                        Console.WriteLine($"DEBUG: Skipping paragraph {paragraphCounter} because no block is active (no title encountered yet).");
                        continue;
                    }

                    // Data
                    Contribution contrib = new Contribution
                    {
                        Text = rawText,
                        FontSize = fontSize,
                        ParagraphIndex = paragraphCounter
                    };

                    // Only a block's first contribution can be PersonQuote. Later quotes are
                    // Quote, and non-quote paragraphs are IxviroReplied in any position. For a
                    // block of quote, reply, quote, the types are PersonQuote, IxviroReplied,
                    // Quote.
                    if (currentBlock.Contributions.Count == 0)
                    {
                        // No prior contribution in this block => someone's quote or Ixviro's reply
                        contrib.Type = isQuote
                           ? ContributionType.PersonQuote
                           : ContributionType.IxviroReplied;
                    }
                    else
                    {
                        // Already have a contribution => second or later
                        // if it's quote => Quote, else => Ixviro replied
                        contrib.Type = isQuote
                            ? ContributionType.Quote
                            : ContributionType.IxviroReplied;
                    }

                    currentBlock.Contributions.Add(contrib);
                }
            }

            // A block still open at the end, with no closing "Done!", is kept. A title with no
            // content after it becomes a block with no contributions.
            if (currentBlock != null)
            {
                blocks.Add(currentBlock);
                Console.WriteLine("DEBUG: Added final block.");
            }
            return blocks;
        }

        // Helper: Extract the first hyperlink (relationship or HYPERLINK field)
        private static (string url, string hyperlinkText) GetFirstHyperlinkWithText(Paragraph para, MainDocumentPart mainPart)
        {
            // Tries a hyperlink element first, but only through its relationship id; an element
            // with no id, or one whose id matches no relationship, falls through to the field
            // search.
            var hyperlinkElement = para.Descendants<Hyperlink>().FirstOrDefault();
            if (hyperlinkElement != null)
            {
                string rId = hyperlinkElement.Id;
                if (!string.IsNullOrEmpty(rId))
                {
                    // Resolves the id against the main part's hyperlink relationships and returns
                    // the URI as written, with empty link text.
                    var rel = mainPart.HyperlinkRelationships.FirstOrDefault(h => h.Id == rId);
                    if (rel != null)
                        return (rel.Uri.OriginalString, "");
                }
            }
            // Second route: a run holding field instruction text that starts with HYPERLINK.
            var runs = para.Descendants<Run>();
            var hyperlinkRun = runs.FirstOrDefault(r =>
                r.Descendants<FieldCode>().Any(fc => fc.Text.Trim().StartsWith("HYPERLINK ", StringComparison.OrdinalIgnoreCase))
            );
            if (hyperlinkRun != null)
            {
                FieldCode? fc = hyperlinkRun.Descendants<FieldCode>().FirstOrDefault();
                if (fc != null)
                {
                    string fieldText = fc.Text.Trim();
                    // Group 1 takes the quoted target and group 3 takes anything after a \h
                    // switch. For the instruction HYPERLINK "x" \h Foo, the url is x and the text
                    // is "Foo"; without \h, the text is empty. An instruction that does not match
                    // falls through to the empty result.
                    var pattern = new Regex("HYPERLINK\\s+\"([^\"]+)\"(\\s+\\\\h(.*))?", RegexOptions.IgnoreCase);
                    var match = pattern.Match(fieldText);
                    if (match.Success)
                    {
                        string fieldUrl = match.Groups[1].Value;
                        string fieldHyperlinkText = match.Groups[3].Value.Trim();
                        return (fieldUrl, fieldHyperlinkText);
                    }
                }
            }
            // Empty strings, not null, mean no link; callers test the result with IsNullOrEmpty.
            return ("", "");
        }

        // Helper: Check if the paragraph is green
        private static bool IsGreenParagraph(Paragraph para, WordprocessingDocument doc)
        {
            // 1. Paragraph runs (explicit color on runs)
            foreach (Run run in para.Descendants<Run>())
            {
                // A single run with a listed green hex or theme colour Accent3 or Accent4 makes
                // the whole paragraph green, however little text that run holds.
                RunProperties? runProps = run.RunProperties;
                if (runProps?.Color != null)
                {
                    Color color = runProps.Color;
                    if (!string.IsNullOrEmpty(color.Val))
                    {
                        // Trimmed and lower-cased to match the lower-case entries in
                        // GreenHexCodes.
                        string hex = color.Val.Value.Trim().ToLower();
                        if (GreenHexCodes.Contains(hex))
                            return true;
                    }
                    if (color.ThemeColor != null)
                    {
                        // The theme value is compared by its string form without regard to case,
                        // so other accents and text colours do not count.
                        string theme = color.ThemeColor.Value.ToString();
                        if (theme.Equals("Accent3", StringComparison.OrdinalIgnoreCase) ||
                            theme.Equals("Accent4", StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                }
            }

            // 2. Paragraph mark level
            ParagraphMarkRunProperties? paraMark = para.ParagraphProperties?.ParagraphMarkRunProperties;
            // The colour on the paragraph mark is checked with the same two rules, which catches
            // paragraphs whose mark carries the colour when their runs do not.
            if (paraMark != null)
            {
                Color? localColor = paraMark.Elements<Color>().FirstOrDefault();
                if (localColor != null)
                {
                    if (!string.IsNullOrEmpty(localColor.Val))
                    {
                        string hex = localColor.Val.Value.Trim().ToLower();
                        if (GreenHexCodes.Contains(hex)) return true;
                    }
                    if (localColor.ThemeColor != null)
                    {
                        string theme = localColor.ThemeColor.Value.ToString();
                        if (theme.Equals("Accent3", StringComparison.OrdinalIgnoreCase) ||
                            theme.Equals("Accent4", StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                }
            }

            // 3. Check paragraph style
            string styleId = para.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
            // A style whose display name contains green, title or heading also counts, so headings
            // become titles even in black text. Only the directly applied style is examined, not
            // the styles it is based on.
            if (!string.IsNullOrEmpty(styleId))
            {
                Style? style = doc.MainDocumentPart.StyleDefinitionsPart?.Styles?.Elements<Style>()
                                            .FirstOrDefault(s => s.StyleId == styleId);
                string styleName = style?.StyleName?.Val?.Value?.ToLower() ?? "";
                if (styleName.Contains("green") || styleName.Contains("title") || styleName.Contains("heading"))
                    return true;
            }

            return false;
        }

        // Helper: Detect if paragraph uses "Quote" (like "IntenseQuote") style
        private static bool IsQuoteStyled(Paragraph para, WordprocessingDocument doc)
        {
            string styleId = para.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
            if (string.IsNullOrEmpty(styleId))
                return false;

            // The lookup is by style id, but the test uses the lower-cased display name. A style
            // missing from the styles part yields an empty name and therefore false.
            Style? style = doc.MainDocumentPart.StyleDefinitionsPart?.Styles?.Elements<Style>()
                                .FirstOrDefault(s => s.StyleId == styleId);
            string styleName = style?.StyleName?.Val?.Value?.ToLower() ?? "";

            // If the style name includes "quote" (like "IntenseQuote" or "Quote")
            return styleName.Contains("quote");
        }

        // Helper: Compute paragraph's dominant font size
        private static int GetDominantFontSize(Paragraph para, WordprocessingDocument wordDoc)
        {
            // The result is the largest explicit size on any run, not the most common one; a
            // single 32 run in a 24 paragraph gives 32.
            int maxFontSize = 0;
            foreach (Run run in para.Descendants<Run>())
            {
                RunProperties? runProps = run.RunProperties;
                if (runProps == null)
                    continue;
                int normalSize = ExtractSizeHalfPoints(runProps.FontSize?.Val);
                // The complex-script size counts as well, so whichever of the two is larger
                // decides for that run.
                int complexSize = ExtractSizeHalfPoints(runProps.FontSizeComplexScript?.Val);
                int runSize = Math.Max(normalSize, complexSize);
                if (runSize > maxFontSize)
                    maxFontSize = runSize;
            }
            // Only when no run sets a size do the run properties of the paragraph's own style
            // decide.
            if (maxFontSize > 0)
                return maxFontSize;
            ParagraphProperties? pPr = para.ParagraphProperties;
            if (pPr?.ParagraphStyleId != null)
            {
                string styleId = pPr.ParagraphStyleId.Val.Value;
                var style = wordDoc.MainDocumentPart.StyleDefinitionsPart?.Styles?.Elements<Style>()
                                .FirstOrDefault(s => s.StyleId == styleId);
                if (style?.StyleRunProperties != null)
                {
                    int styleNormal = ExtractSizeHalfPoints(style.StyleRunProperties.FontSize?.Val);
                    int styleComplex = ExtractSizeHalfPoints(style.StyleRunProperties.FontSizeComplexScript?.Val);
                    int styleSize = Math.Max(styleNormal, styleComplex);
                    if (styleSize > 0)
                        return styleSize;
                }
            }
            // 24 half-points (12 pt) is used when neither the runs nor the directly applied style
            // set a size. Based-on styles and document defaults are not followed.
            return 24;
        }

        /// <summary>
        /// Turns an optional size attribute into an int, giving 0 for a missing or non-numeric
        /// value so callers can take Math.Max without special cases.
        /// </summary>
        private static int ExtractSizeHalfPoints(StringValue? val)
        {
            if (val == null)
                return 0;
            return int.TryParse(val.Value, out int valInt) ? valInt : 0;
        }

        // Merging contiguous paragraphs with the exact same ContributionType into one
        private static List<Contribution> MergeContributions(List<Contribution> contributions)
        {
            if (contributions.Count == 0)
                return new List<Contribution>();

            var merged = new List<Contribution>();
            // current is always the last entry in merged and is changed in place. Later texts are
            // therefore appended to an object already in the list, and these are the same
            // Contribution objects the block holds.
            Contribution current = contributions[0];
            merged.Add(current);

            for (int i = 1; i < contributions.Count; i++)
            {
                var next = contributions[i];
                // Neighbours merge only when they have the same type, consecutive paragraph
                // indexes, and a type of IxviroReplied or Quote; PersonQuote entries always stay
                // separate.
                bool canMerge = (
                    current.Type == next.Type &&
                    next.ParagraphIndex == current.ParagraphIndex + 1 &&
                    (
                        current.Type == ContributionType.IxviroReplied ||
                        current.Type == ContributionType.Quote
                    )
                );

                if (canMerge)
                {
                    current.Text += Environment.NewLine + next.Text;
                    // Moving ParagraphIndex forward to the absorbed paragraph lets a run of 5, 6,
                    // 7 collapse into one entry; without it, 7 would be compared with 5.
                    current.ParagraphIndex = next.ParagraphIndex;
                }
                else
                {
                    current = next;
                    merged.Add(current);
                }
            }
            return merged;
        }

        // Build the final text
        private static string BuildFormattedContent(List<ConversationBlock> blocks, string replyUsername)
        {
            StringBuilder sb = new StringBuilder();
            foreach (var block in blocks)
            {
                // The two spaces after the colon match the prefix that CreateOutputDocx strips, so
                // the two strings must stay in step.
                sb.AppendLine("Topic Title:  " + block.TopicTitle);
                sb.AppendLine();

                List<Contribution> merged = MergeContributions(block.Contributions);
                // Whether the block holds any quote decides if the first reply heading says
                // "replied" or "said".
                bool hasQuote = merged.Any(c => c.Type == ContributionType.PersonQuote ||
                                                c.Type == ContributionType.Quote);

                bool firstReplyWritten = false;
                bool firstQuoteWritten = false;

                // For merged entries PersonQuote, IxviroReplied, Quote, IxviroReplied, the
                // headings are "Someone wrote:", "name replied:", "Quote:" and "name said:".
                foreach (var c in merged)
                {
                    if (c.Type == ContributionType.PersonQuote || c.Type == ContributionType.Quote)
                    {
                        if (!firstQuoteWritten)
                            sb.AppendLine("Someone wrote:");
                        else
                            sb.AppendLine("Quote:");
                        sb.AppendLine(c.Text);
                        sb.AppendLine();
                        firstQuoteWritten = true;
                    }
                    else
                    {
                        if (!firstReplyWritten)
                        {
                            // A block with no quote at all uses "said:" even for its first reply.
                            sb.AppendLine(hasQuote ? $"{replyUsername} replied:" : $"{replyUsername} said:");
                            firstReplyWritten = true;
                        }
                        else
                        {
                            sb.AppendLine($"{replyUsername} said:");
                        }
                        sb.AppendLine(c.Text);
                        sb.AppendLine();
                    }
                }
                // A line of 40 dashes and a blank line close every block, one with no
                // contributions included.
                sb.AppendLine(new string('-', 40));
                sb.AppendLine();
            }

            return sb.ToString();
        }

        // Create output DOCX
        private static void CreateOutputDocx(string filePath, List<ConversationBlock> blocks, string content)
        {
            // Any existing file at the path is deleted first, so the output replaces it rather
            // than being added to.
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }

            using (var wordDoc = WordprocessingDocument.Create(filePath, WordprocessingDocumentType.Document))
            {
                var mainPart = wordDoc.AddMainDocumentPart();
                mainPart.Document = new Document(new Body());
                var body = mainPart.Document.Body;

                // The content was built with AppendLine, which uses Environment.NewLine, so it is
                // split on that. Each blank line from AppendLine becomes an empty paragraph.
                string[] lines = content.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
                // blockIndex pairs each Topic Title line with blocks[blockIndex] to find its link,
                // which matches because BuildFormattedContent writes one title line per block in
                // list order.
                int blockIndex = 0;

                foreach (string line in lines)
                {
                    Paragraph p = new Paragraph();

                    // Title lines are recognised only by their text prefix.
                    if (line.StartsWith("Topic Title:"))
                    {
                        string prefix = "Topic Title:  ";
                        int prefixLen = prefix.Length;
                        // The length check protects Substring when a line is just "Topic Title:"
                        // without both trailing spaces.
                        string titlePart = (line.Length < prefixLen) ? "" : line.Substring(prefixLen).Trim();
                        string link = (blockIndex < blocks.Count) ? blocks[blockIndex].TopicLink : "";

                        // Prefix run "Topic Title:  "
                        var prefixRun = new Run(new Text(prefix) { Space = SpaceProcessingModeValues.Preserve });
                        // Space preserve on the prefix keeps its two trailing spaces, which would
                        // otherwise be dropped when the document is read.
                        p.Append(prefixRun);

                        if (!string.IsNullOrEmpty(link))
                        {
                            // Ids rLink0, rLink1 and so on follow the block index, so each linked
                            // title gets its own relationship in this part.
                            string relId = "rLink" + blockIndex;
                            // A link may be relative, for example one taken from a HYPERLINK field,
                            // so both kinds are accepted.
                            mainPart.AddHyperlinkRelationship(new Uri(link, UriKind.RelativeOrAbsolute), true, relId);
                            // The Hyperlink element refers to the relationship by its id, so the
                            // two must share relId.
                            var hyperlink = new Hyperlink()
                            {
                                Id = relId,
                                History = true
                            };
                            var linkRun = new Run(new Text(titlePart));
                            linkRun.RunProperties = new RunProperties();
                            // Underline and blue are set directly on the run, because this new
                            // document defines no hyperlink character style.
                            linkRun.RunProperties.Append(new Underline { Val = UnderlineValues.Single });
                            linkRun.RunProperties.Append(new Color { Val = "0000FF" });
                            hyperlink.Append(linkRun);
                            p.Append(hyperlink);
                        }
                        else
                        {
                            p.Append(new Run(new Text(titlePart)));
                        }

                        // Advances for every title line, linked or not, so later titles still find
                        // their own block.
                        blockIndex++;
                    }
                    else
                    {
                        // Every other line becomes a single-run paragraph, blank ones included, so
                        // a multi-line merged text gives one paragraph per line.
                        p.Append(new Run(new Text(line)));
                    }

                    body.Append(p);
                }

                // Saves the document before the using block disposes and closes the package.
                mainPart.Document.Save();
            }
        }
    }
}
