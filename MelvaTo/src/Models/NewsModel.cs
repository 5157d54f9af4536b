/*
 * Holds one news item for display, visible by default and given a fixed default TimeStamp rather
 * than DateTime.MinValue.
 */
using System;

namespace MelvaTo.Models
{
    public class NewsModel
    {
        public string Type { get; set; }
        public string Title { get; set; }
        public string Content { get; set; }
        public string Url { get; set; }
        public DateTime TimeStamp { get; set; } = new DateTime(1979, 1, 1);
        public bool IsVisible { get; set; } = true;
    }
}
