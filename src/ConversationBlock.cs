/*
 * Plain data holders: a topic's title and link, plus its list of contributions, each with text,
 * type, font size and paragraph index.
 */
using System;
using System.Collections.Generic;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace DocxFormatterApp
{
    public class ConversationBlock
    {
        public string TopicTitle { get; set; } = "";
        public string TopicLink { get; set; } = "";
        /// <summary>
        /// Starts empty rather than null, so entries can be added without a null check.
        /// </summary>
        public List<Contribution> Contributions { get; set; } = new List<Contribution>();
    }

    public class Contribution
    {
        public string Text { get; set; } = "";
        public ContributionType Type { get; set; }
        public int FontSize { get; set; }
        public int ParagraphIndex { get; set; }
    }
}
