// Replaces the platform's text builder (JetBrains.Util.Text.FormattedTextBuilder): help text put together in lines and paragraphs.
using System;
using System.Text;

namespace JetBrains.Util.Text
{
  public sealed class FormattedTextBuilder
  {
    private static readonly string ourNewLine = Environment.NewLine;
    private readonly StringBuilder myText = new StringBuilder();

    public FormattedTextBuilder Text(string text)
    {
      myText.Append(text);
      return this;
    }

    /// <summary>
    /// Text meant for translation; there are no translations here, so it is written as given.
    /// </summary>
    public FormattedTextBuilder LocalizedText(string text) => Text(text);

    /// <summary>
    /// Starts a new line unless at the start of one.
    /// </summary>
    public FormattedTextBuilder NewLine()
    {
      if (myText.Length > 0 && !EndsWith(ourNewLine))
        myText.Append(ourNewLine);
      return this;
    }

    /// <summary>
    /// Ends the paragraph: what follows comes after one empty line.
    /// </summary>
    public FormattedTextBuilder Break()
    {
      NewLine();
      if (myText.Length > 0 && !EndsWith(ourNewLine + ourNewLine))
        myText.Append(ourNewLine);
      return this;
    }

    public override string ToString() => myText.ToString();

    private bool EndsWith(string text)
    {
      if (myText.Length < text.Length)
        return false;
      for (var i = 0; i < text.Length; i++)
        if (myText[myText.Length - text.Length + i] != text[i])
          return false;
      return true;
    }
  }
}
