/*
 * Reads a .liquid file as named template fragments, each written between a "#tag name" line and an
 * "#endtag" line, and returns them keyed by name. A two-state loop walks the lines, skipping any
 * line starting with "//" in either state, ignoring text outside tags and collecting text inside
 * them.
 */
using GALLANIX.WebServer.Handlers;
using CvEntitiesMsg;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GALLANIX.ApiTemplateMapper
{
     class TemplateFileParser
    {
        private enum CurrentState
        {
            OUTSIDETAG,
            INSIDETAG
        }
        public static IDictionary<string, string> ParseFile(string filePath)
        {
            try
            {
                if (new FileInfo(filePath).Length == 0)
                {
                    throw new HandlerException(HandlerError.MALFORMED_RESPONSE_PAYLOAD, -1, "Template File '" + filePath + "' is Empty", null, nameof(ParseFile));
                }
                List<string> readText = new List<string>(File.ReadAllLines(filePath, Encoding.UTF8));
                IDictionary<string, string> output = new Dictionary<string, string>();
                var lineEnumerator = readText.GetEnumerator();
                var currentState = CurrentState.OUTSIDETAG;

                var templateName = "";
                var sb = new StringBuilder();
                while (lineEnumerator.MoveNext())
                {
                    if (lineEnumerator.Current.StartsWith(@"//"))
                        continue;
                    if (currentState == CurrentState.OUTSIDETAG)
                    {
                        if (lineEnumerator.Current.StartsWith("#tag"))
                        {
                            currentState = CurrentState.INSIDETAG;
                            // The name is the second whitespace-separated token; a bare "#tag"
                            // line throws here and is rewrapped by the catch below.
                            templateName = lineEnumerator.Current.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)[1];
                            sb = new StringBuilder();
                        }
                    }
                    else if (currentState == CurrentState.INSIDETAG)
                    {
                        if (lineEnumerator.Current.StartsWith("#endtag"))
                        {
                            currentState = CurrentState.OUTSIDETAG;
                            // A repeated tag name makes Add throw and fails the whole file; a tag
                            // that never reaches "#endtag" is not added.
                            output.Add(templateName, sb.ToString());
                            continue;
                        }
                        // Lines are joined with no separator, so "Hello" and "{{name}}" become
                        // "Hello{{name}}"; a nested "#tag" line is kept as plain content.
                        sb.Append(lineEnumerator.Current);
                    }
                }
                return output;
            }
            catch (Exception ex)
            {
                throw new HandlerException(HandlerError.MALFORMED_RESPONSE_PAYLOAD, 1, "Template File Parsing failed for filePath " + filePath + " with following exception " + ex.Message,
                              null, nameof(ParseFile));
            }
        }
    }
}
