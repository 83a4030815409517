/*
 * Splits comma-separated text into rows of fields. It reads line by line from a StreamReader that
 * the parser either opens from a path or receives from the caller. Parse wraps the private line
 * parser with trace logging. The line parser rejoins fields that Split cut apart inside double
 * quotes, including quoted fields that span several physical lines. Disposing closes the reader in
 * both cases, so the parser owns any stream it is given; because parsing reads to the end, a
 * second Parse call returns no rows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.IO;

namespace LANDETRO.Directory.Utilities
{

    public class CSVParser : IDisposable
    {

        private static string CATEGORY = "CSVParser";
        private static char Delimiter = ',';
        private static string Quote = "\"";
        private static string QuotedQuote = "\"\"";


        private System.IO.StreamReader inputStream;
        
        private String filename = "";

        public CSVParser(String filename)
        {
            this.filename = filename;
            this.inputStream = new System.IO.StreamReader(filename);
        }

        public CSVParser(StreamReader inputStream)
        {
            this.inputStream = inputStream;
        }

        /// <summary>
        /// True only when at least one trailing repetition character was removed and the number
        /// removed is even. For a string ending in two quotes, the length changes by -2, so the
        /// result is true; with one trailing quote it changes by -1, so the result is false.
        /// Callers use this to tell an escaped doubled quote from a closing quote.
        /// </summary>
        private bool EndsWithEvenRecurrenceOf(string input, params char[] repetition)
        {
            var newString = input.TrimEnd(repetition);
            return newString.Length != input.Length && (newString.Length - input.Length) % 2 == 0;
        }


        private List<List<String>> ParseLines(StreamReader reader)
        {
            List<List<String>> parsedLines = new List<List<String>>();
            List<String> parsedLine = new List<String>();

            StringBuilder quotedString = new StringBuilder();
            bool openQuote = false;
            bool multilines = false;

            string line;
            string[] nextLine;

            while ((line = reader.ReadLine()) != null)
            {
                // Split removes every comma, even those inside quotes, so quoted fields are
                // rebuilt below from consecutive pieces.
                nextLine = line.Split(Delimiter);

                for (int i = 0; i < nextLine.Length; i++)
                {
                    if (openQuote)
                    {
                        // Restores what separated this piece from the previous one: the comma lost
                        // to Split or, for the first piece of a new physical line, a line break.
                        // That line break is Environment.NewLine, not the file's own line ending.
                        quotedString.AppendFormat("{0}{1}", multilines ? Environment.NewLine : Delimiter.ToString(), nextLine[i]);
                        if (!EndsWithEvenRecurrenceOf(nextLine[i].TrimEnd(), '"') && nextLine[i].TrimEnd().EndsWith(Quote))
                        {
                            // Drops the opening and closing quote and collapses doubled quotes.
                            // For example, the pieces "a and b" are rebuilt as "a,b" and added as
                            // a,b.
                            parsedLine.Add(quotedString.ToString().Substring(1, quotedString.Length - 2).Replace(QuotedQuote, Quote));
                            openQuote = false;
                            quotedString.Clear();
                        }
                    }
                    else
                    {
                        if (nextLine[i].TrimStart().StartsWith(Quote))
                        {
                            if (nextLine[i].Length > 1 && nextLine[i].TrimEnd().EndsWith(Quote) && !EndsWithEvenRecurrenceOf(nextLine[i].Substring(1), '"'))
                            {
                                parsedLine.Add((nextLine[i]).Substring(1, nextLine[i].Length - 2).Replace(QuotedQuote, Quote));

                            }
                            else
                            {
                                quotedString.Append(nextLine[i]);
                                openQuote = true;
                            }
                        }
                        else
                        {
                            parsedLine.Add(nextLine[i].Replace(QuotedQuote, Quote));
                        }
                    }
                    multilines = false;
                }
                if (!openQuote)
                {
                    parsedLines.Add(parsedLine);
                    parsedLine = new List<String>();
                }
                else
                {
                    multilines = true;
                }
            }
           

            return parsedLines;
        }

        public List<List<String>> Parse()
        {
            List<List<String>> result = null;
            Trace.WriteLine(String.Format(">>Parsing{0}...", String.IsNullOrWhiteSpace(filename) ? string.Empty : String.Format(" [{0}]", filename)), CATEGORY);
            try
            {
                result = ParseLines(inputStream);
                Trace.WriteLine(String.Format("Parsed {0} rows", result.Count), CATEGORY);
            }
            catch (Exception e)
            {
                Trace.WriteLine("error: Failed on parsing with error: " + e.ToString(), CATEGORY);
                throw;
            }
            Trace.WriteLine("<<Parsing done.", CATEGORY);
            return result;
        }

        public void Dispose()
        {
            if (inputStream != null)
            {
                inputStream.Close();
            }
        }
    }
}
