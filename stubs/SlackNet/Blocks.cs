// Stand-in for the SlackNet package (see SlackApiClient.cs): the block, text and element types
// that ValdaTec's GenerateBlocks builds, serialized as Slack's block JSON.
using System.Collections.Generic;

namespace SlackNet.Blocks
{
    public abstract class Block
    {
        protected Block(string type)
        {
            Type = type;
        }

        public string Type { get; }
    }

    public class HeaderBlock : Block
    {
        public HeaderBlock() : base("header") { }

        public PlainText Text { get; set; }
    }

    public class SectionBlock : Block
    {
        public SectionBlock() : base("section") { }

        public TextObject Text { get; set; }
        public IList<TextObject> Fields { get; set; }
    }

    public class DividerBlock : Block
    {
        public DividerBlock() : base("divider") { }
    }

    public class ImageBlock : Block
    {
        public ImageBlock() : base("image") { }

        public string ImageUrl { get; set; }
        public string AltText { get; set; }
    }

    public class ContextBlock : Block
    {
        public ContextBlock() : base("context") { }

        public IList<IContextElement> Elements { get; set; }
    }

    public interface IContextElement { }

    public abstract class TextObject : IContextElement
    {
        protected TextObject(string type, string text)
        {
            Type = type;
            Text = text;
        }

        public string Type { get; }
        public string Text { get; set; }

        public static implicit operator TextObject(string text)
        {
            return new PlainText(text);
        }
    }

    public class PlainText : TextObject
    {
        public PlainText(string text) : base("plain_text", text) { }

        public static implicit operator PlainText(string text)
        {
            return new PlainText(text);
        }
    }

    public class Markdown : TextObject
    {
        public Markdown(string text) : base("mrkdwn", text) { }
    }

    public class Image : IContextElement
    {
        public string Type { get; } = "image";
        public string ImageUrl { get; set; }
        public string AltText { get; set; }
    }
}
