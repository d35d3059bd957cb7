/*
 * Builds FlowDocument content in a RichTextBox: plain or bold paragraphs at document level, and
 * nested lists. Each AddList returns the new inner List, so callers can chain items into it.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Updater
{
    static class RichTextExtensions
    {
        /// <summary>
        /// Returns the paragraph so callers can append further inlines to the same list item.
        /// </summary>
        public static Paragraph AddText(this List list, string text, bool bold = false)
        {
            var paragraph = new Paragraph();
            if (bold)
                paragraph.Inlines.Add(new Bold(new Run(text)));
            else
                paragraph.Inlines.Add(new Run(text));

            var item = new ListItem();
            item.Blocks.Add(paragraph);
            list.ListItems.Add(item);
            return paragraph;
        }
        public static List AddList(this RichTextBox box)
        {
            var list = new List();
            box.Document.Blocks.Add(list);
            return list;
        }
        /// <summary>
        /// Adds an item holding a caption paragraph followed by an empty child List, and returns
        /// the child. Later AddText calls on that child appear nested under the caption.
        /// </summary>
        public static List AddList(this List list, string text, bool bold = false)
        {
            var item = new ListItem();
            list.ListItems.Add(item);
            var paragraph = new Paragraph();
            if (bold)
                paragraph.Inlines.Add(new Bold(new Run(text)));
            else
                paragraph.Inlines.Add(new Run(text));

            item.Blocks.Add(paragraph);
            var newList = new List();
            item.Blocks.Add(newList);
            return (newList);
        }
        public static List AddList(this ListItem listItem)
        {
            var newList = new List();
            listItem.Blocks.Add(newList);
            return (newList);
        }
        public static void AddText(this RichTextBox box, string text, bool bold = false)
        {
            var paragraph = new Paragraph();
            if (bold)
                paragraph.Inlines.Add(new Bold(new Run(text)));
            else
                paragraph.Inlines.Add(new Run(text));

            box.Document.Blocks.Add(paragraph);
        }
    }
}
