/*
 * Keeps the raw text together with a derived display string and its measured size. All three are
 * recomputed whenever Text, MaximumWidth or WrapOptions is set, so Width and Height always match
 * what is drawn. When maximumWidth is above 0, display comes from the static Wrap. Wrap splits at
 * existing newlines and handles each line by WrapType. Types without a case of their own (Default,
 * ByWord, Word, Middle, Center, Split) break between words.
 */
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Telrerex.Engine.Interface
{
    /// <summary>
    /// A line or block of text drawn with a sprite font; with a maximum width the text wraps to it.
    /// </summary>
    public class Label
    {
        public enum WrapType
        {
            Default = 0,
            ByWord,
            Word,
            Middle,
            Center,
            Split,
            CutOff,
            Cut,
            NoWriteOver,
            Ellipses,
            EllipsisCharacterWord,
            Start,
        }

        private string text = "";
        private string display = "";
        private float maximumWidth;
        private WrapType wrapOptions = WrapType.Default;
        /// <summary>
        /// Measured from the wrapped display string, not from the raw text.
        /// </summary>
        private Vector2 size;

        public SpriteFont Font { get; private set; }
        public Vector2 Position;
        public Color Color = Color.White;
        public float Opacity = 1f;
        public bool Visible = true;
        public bool Shadow;

        public Label(SpriteFont font, string text)
        {
            this.Font = font;
            // The Text setter measures with Font, so Font must be assigned first.
            this.Text = text;
        }

        public Label(SpriteFont font, string text, float maximumWidth)
        {
            this.Font = font;
            // Set before Text, so the first wrap already uses the width.
            this.maximumWidth = maximumWidth;
            this.Text = text;
        }

        public string Text
        {
            get { return this.text; }
            set
            {
                // A null becomes "", so MeasureString and Wrap always get a string.
                this.text = value ?? "";
                this.display = this.maximumWidth > 0 ? Wrap(this.Font, this.text, this.maximumWidth, this.wrapOptions) : this.text;
                this.size = this.Font.MeasureString(this.display);
            }
        }

        public float MaximumWidth
        {
            get { return this.maximumWidth; }
            // Assigning the same text again reruns the wrapping and measuring with the new width.
            set { this.maximumWidth = value; this.Text = this.text; }
        }

        public WrapType WrapOptions
        {
            get { return this.wrapOptions; }
            set { this.wrapOptions = value; this.Text = this.text; }
        }

        public float Width { get { return this.size.X; } }
        public float Height { get { return this.size.Y; } }

        public float Left { get { return this.Position.X; } set { this.Position.X = value; } }
        public float Top { get { return this.Position.Y; } set { this.Position.Y = value; } }
        public float Right { get { return this.Position.X + this.Width; } set { this.Position.X = value - this.Width; } }
        public float Bottom { get { return this.Position.Y + this.Height; } set { this.Position.Y = value - this.Height; } }

        /// <summary>
        /// Places the label in the middle of an area of the given size whose top-left corner is origin.
        /// </summary>
        public void Center(float width, float height, Vector2 origin)
        {
            // Offsets are cut to whole pixels: a 45-wide label in a 100-wide area sits 27 from the
            // origin, not 27.5.
            this.Position = origin + new Vector2((int)((width - this.Width) / 2), (int)((height - this.Height) / 2));
        }

        public void Draw(SpriteBatch batch)
        {
            this.Draw(batch, this.Position, this.Color);
        }

        public void Draw(SpriteBatch batch, float opacity)
        {
            this.Draw(batch, this.Position, this.Color * opacity);
        }

        public void Draw(SpriteBatch batch, Color color)
        {
            this.Draw(batch, this.Position, color);
        }

        public void Draw(SpriteBatch batch, Vector2 position, Color color)
        {
            if (!this.Visible)
                return;

            if (this.Shadow)
                batch.DrawString(this.Font, this.display, position + Vector2.One, Color.Black * (color.A / 255f) * this.Opacity);

            batch.DrawString(this.Font, this.display, position, color * this.Opacity);
        }

        /// <summary>
        /// Returns the text with '\n' inserted so that every line fits the width: the word types break between words,
        /// CutOff breaks anywhere, Cut and NoWriteOver cut each line at the width, Ellipses and EllipsisCharacterWord
        /// cut it and end it with "...", Start keeps the end of each line. With trim, spaces at the line ends go.
        /// </summary>
        public static string Wrap(SpriteFont font, string text, float width, WrapType type = WrapType.Default, bool trim = true, bool keep = true)
        {
            // A null text or a width of 0 or less returns the text unchanged.
            if (text == null || width <= 0)
                return text;

            List<string> lines = new List<string>();

            // Existing line breaks are always kept, and each piece is fitted on its own.
            foreach (string line in text.Split('\n'))
            {
                switch (type)
                {
                    case WrapType.CutOff:
                        WrapCharacters(font, line, width, lines);
                        break;
                    case WrapType.Cut:
                    case WrapType.NoWriteOver:
                        lines.Add(CutEnd(font, line, width, ""));
                        break;
                    case WrapType.Ellipses:
                    case WrapType.EllipsisCharacterWord:
                        lines.Add(CutEnd(font, line, width, "..."));
                        break;
                    case WrapType.Start:
                        string start = line;
                        // Drops characters from the front until the line fits, keeping its end. A
                        // line whose characters never fit becomes "".
                        while (start.Length > 0 && font.MeasureString(start).X > width)
                            start = start.Substring(1);
                        lines.Add(start);
                        break;
                    default:
                        WrapWords(font, line, width, lines);
                        break;
                }
            }

            // Only trailing spaces are removed; leading spaces stay.
            if (trim)
                for (int i = 0; i < lines.Count; i++)
                    lines[i] = lines[i].TrimEnd(' ');

            return string.Join("\n", lines);
        }

        private static string CutEnd(SpriteFont font, string line, float width, string ending)
        {
            // A line that fits is returned unchanged. Otherwise characters come off the end until
            // the line plus the ending fits. If even the ending alone is too wide, only the ending
            // is returned.
            if (font.MeasureString(line).X <= width)
                return line;

            while (line.Length > 0 && font.MeasureString(line + ending).X > width)
                line = line.Substring(0, line.Length - 1);

            return line + ending;
        }

        private static void WrapCharacters(SpriteFont font, string line, float width, List<string> lines)
        {
            string current = "";

            foreach (char c in line)
            {
                // The length check puts at least one character on each line, even when that
                // character alone is wider than the width, so the loop always moves forward.
                if (current.Length > 0 && font.MeasureString(current + c).X > width)
                {
                    lines.Add(current);
                    current = "";
                }
                current += c;
            }

            // The last piece is always added, so an empty line still yields one empty line and
            // blank lines survive.
            lines.Add(current);
        }

        private static void WrapWords(SpriteFont font, string line, float width, List<string> lines)
        {
            string current = "";

            foreach (string word in line.Split(' '))
            {
                // Splitting on single spaces gives empty words for runs of spaces, and joining
                // them back keeps those spaces.
                string joined = current.Length > 0 ? current + " " + word : word;

                if (font.MeasureString(joined).X <= width)
                {
                    current = joined;
                    continue;
                }

                // When the next word does not fit, the line built so far is closed first.
                if (current.Length > 0)
                    lines.Add(current);

                if (font.MeasureString(word).X <= width)
                {
                    current = word;
                    continue;
                }

                // A word wider than a whole line is broken into character pieces. Every piece but
                // the last becomes a line, and the last stays open so the following words can join
                // it.
                List<string> pieces = new List<string>();
                WrapCharacters(font, word, width, pieces);
                current = pieces[pieces.Count - 1];
                pieces.RemoveAt(pieces.Count - 1);
                lines.AddRange(pieces);
            }

            // Adds the unfinished last line, which is "" for an empty input line.
            lines.Add(current);
        }
    }
}
