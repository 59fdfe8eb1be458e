// Stand-in for the FITS library nom.tam.fits (CSharpFITS): the header cards of an HDU. Adding a
// key that is already there replaces its card in place; a logical card (SIMPLE, EXTEND) given the
// text "T" or "F" stays logical.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace nom.tam.fits
{
    /// <summary>
    /// Keeps header cards in the order their keys were first added, with one value and one comment
    /// per key. Write turns them into 80-character ASCII cards, adds END and pads with spaces to a
    /// whole 2880-byte block. Read parses cards back until it reaches END. In this stub, cards read
    /// back lose their comments, whereas nom.tam.fits keeps each card's comment.
    /// </summary>
    public class Header
    {
        private const int CardLength = 80;

        private readonly List<string> keys = new List<string>();
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly Dictionary<string, string> comments = new Dictionary<string, string>();

        public void AddValue(string key, string value, string comment)
        {
            object current;
            if (values.TryGetValue(key, out current) && current is bool && (value == "T" || value == "F"))
            {
                AddCard(key, value == "T", comment);
                return;
            }
            AddCard(key, value, comment);
        }

        public void AddValue(string key, int value, string comment)
        {
            AddCard(key, value, comment);
        }

        public void AddValue(string key, double value, string comment)
        {
            AddCard(key, value, comment);
        }

        internal void AddValue(string key, bool value, string comment)
        {
            AddCard(key, value, comment);
        }

        internal int GetInt(string key)
        {
            return Convert.ToInt32(values[key], CultureInfo.InvariantCulture);
        }

        private void AddCard(string key, object value, string comment)
        {
            if (!values.ContainsKey(key))
            {
                keys.Add(key);
            }
            values[key] = value;
            comments[key] = comment;
        }

        internal void Write(Stream stream)
        {
            StringBuilder text = new StringBuilder();
            foreach (string key in keys)
            {
                string card = key.PadRight(8) + "= " + FormatValue(values[key]);
                if (!string.IsNullOrEmpty(comments[key]))
                {
                    card += " / " + comments[key];
                }
                text.Append(card.Length > CardLength ? card.Substring(0, CardLength) : card.PadRight(CardLength));
            }
            text.Append("END".PadRight(CardLength));
            while (text.Length % Fits.BlockSize != 0)
            {
                text.Append(' ');
            }
            byte[] bytes = Encoding.ASCII.GetBytes(text.ToString());
            stream.Write(bytes, 0, bytes.Length);
        }

        private static string FormatValue(object value)
        {
            if (value is string)
            {
                // Strings are quoted and left-aligned, at least 8 characters between the quotes.
                return ("'" + ((string)value).Replace("'", "''").PadRight(8) + "'").PadRight(20);
            }
            if (value is bool)
            {
                return ((bool)value ? "T" : "F").PadLeft(20);
            }
            if (value is double)
            {
                string number = ((double)value).ToString("R", CultureInfo.InvariantCulture);
                if (number.IndexOfAny(new[] { '.', 'E', 'N', 'I' }) < 0)
                {
                    number += ".0";
                }
                return number.PadLeft(20);
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture).PadLeft(20);
        }

        internal static Header Read(Stream stream)
        {
            Header header = new Header();
            byte[] block = new byte[Fits.BlockSize];
            while (true)
            {
                Fits.ReadFully(stream, block);
                string text = Encoding.ASCII.GetString(block);
                for (int start = 0; start < text.Length; start += CardLength)
                {
                    string card = text.Substring(start, CardLength);
                    string key = card.Substring(0, 8).Trim();
                    if (key == "END")
                    {
                        return header;
                    }
                    if (card.Substring(8, 2) == "= ")
                    {
                        header.AddCard(key, ParseValue(card.Substring(10)), null);
                    }
                }
            }
        }

        private static object ParseValue(string field)
        {
            string trimmed = field.Trim();
            if (trimmed.StartsWith("'"))
            {
                // Only the numbers of a header read back are used; a string keeps its quotes.
                return trimmed;
            }
            string value = field.Split('/')[0].Trim();
            if (value == "T" || value == "F")
            {
                return value == "T";
            }
            long whole;
            if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out whole))
            {
                return whole;
            }
            return double.Parse(value, CultureInfo.InvariantCulture);
        }
    }
}
