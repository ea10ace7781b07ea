/*
 * Turns one JSON map file into a list of Definition objects ready for request matching. For each
 * definition it compiles the RequestAPI path into an anchored, case-insensitive regex with a named
 * group per {placeholder}. It puts the definition's own InternalAPI at the head of PipeOutputTo as
 * a stage with Id "default", and gives each stage a serialized path-and-query template and a
 * parallel flag. TemplateManager.Initialize calls it once per *.json file and keeps the results.
 */
using GALLANIX.ApiTemplateMapper.Models;
using GALLANIX.WebServer.Handlers;
using CvEntitiesMsg;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace GALLANIX.ApiTemplateMapper
{
    class MapFileParser
    {
        public static List<Definition> ParseFile(string filePath)
        {
            try
            {
                // These are the three request-derived keys that TemplateManager seeds into the
                // pipeline data; placeholders that mention only them don't stop a stage from being
                // marked parallel.
                var parameters = new List<string>() { "__pathParams", "__queryParams", "__payload" };
                if (new FileInfo(filePath).Length == 0)
                {
                    // This exception is itself caught below and rewrapped with code 1, so callers
                    // see the wrapped form.
                    throw new HandlerException(HandlerError.MALFORMED_RESPONSE_PAYLOAD, -1, "Map File '" + filePath + "' is Empty", null, nameof(ParseFile));
                }
                var content = File.ReadAllBytes(filePath);
                // Required.Always on RequestAPI and InternalAPI makes deserialization fail when
                // either is missing in a definition or stage, and that failure also ends in the
                // catch block.
                var output = JsonConvert.DeserializeObject<List<Definition>>(Encoding.UTF8.GetString(content, 0, content.Length));
                foreach (var map in output)
                {
                    // RequestAPI is "METHOD /path"; "^" and "$" anchor both ends, for example
                    // "^/a/{id}$" becomes "^/a/(?<id>[^\/]+)$".
                    var useReqApi = '^' + map.RequestAPI.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)[1] + '$';
                    string param_exp = @"(\{[^\/]+\})";
                    List<string> inPathParams = new List<string>();
                    foreach (Match m in Regex.Matches(useReqApi, param_exp, RegexOptions.Multiline))
                    {
                        // Strips the braces, so "{id}" gives "id", which becomes both the regex
                        // group name and an entry in InPathParams that TemplateManager reads back.
                        var param = m.Value.Substring(1, m.Value.Length - 2);
                        inPathParams.Add(param);
                        useReqApi = useReqApi.Replace("{" + param + "}", "(?<" + param + ">[^\\/]+)");
                    }
                    map.InPathParams = inPathParams;
                    map.InPathRegex = new Regex(useReqApi, RegexOptions.IgnoreCase);

                    // Iterate over all the PipeOutputTo stages to parse the InternalAPI value for both path and qrystr
                    var defaultStage = new Stage() {
                        Id = "default",
                        InternalAPI = map.InternalAPI,
                        ReqTemplate = map.ReqTemplate,
                        RespTemplate = map.RespTemplate,
                        InternalParamMap = map.InternalParamMap,
                        InternalHeaders = map.InternalHeaders,
                        StoreAs = map.StoreAs };
                    if (map.PipeOutputTo != null)
                    {
                        // After this, index 0 always holds the default stage, which the loop below
                        // relies on to keep it out of parallel execution.
                        map.PipeOutputTo.Insert(0, defaultStage);
                    }
                    else
                    {
                        map.PipeOutputTo = new List<Stage>() {
                            defaultStage
                        };
                    }
                    for (int index = 0; index < map.PipeOutputTo.Count(); index++)
                    {
                        var stage = map.PipeOutputTo[index];
                        // InternalAPI must be "METHOD /path"; a missing second token throws here
                        // and ends in the catch block.
                        var splitAPI = stage.InternalAPI.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        var path = splitAPI[1];
                        var outHttpMethod = splitAPI[0];
                        // Braces on the path are doubled and query values starting with '{' are
                        // wrapped once more, so "/items/{id}" becomes "/items/{{id}}" and
                        // "{__payload.x}" becomes "{{__payload.x}}"; other values pass through,
                        // with null turned into an empty string.
                        TemplateInfo.PathAndQueryParams pathAndQuery = new TemplateInfo.PathAndQueryParams
                        {
                            Path = path.Replace("{", "{{").Replace("}", "}}"),
                            QueryParams = (stage.InternalParamMap == null) ? new Dictionary<string, string>() : new Dictionary<string, string>(
                            stage.InternalParamMap.Select(kvp =>
                            {
                                if (kvp.Value.StartsWith('{'))
                                {
                                    return KeyValuePair.Create(kvp.Key, "{" + kvp.Value + "}");
                                }
                                return KeyValuePair.Create(kvp.Key, kvp.Value ?? "");
                            }))
                        };
                        stage.OutApiPathAndQueryTemplate = JsonConvert.SerializeObject(pathAndQuery);

                        // Determining is the api can be exec in parallel mode, need to scan all templates
                        if (outHttpMethod.Equals("GET", StringComparison.InvariantCultureIgnoreCase))
                        {
                            // Only GET stages after the default one are considered; such a stage
                            // is marked parallel when none of its brace-started query values and
                            // none of its path placeholders mention anything besides the three
                            // request keys.
                            if (index != 0)
                            {
                                bool isParallel = true;
                                if (stage.InternalParamMap != null)
                                {
                                    var validMap = stage.InternalParamMap.Where(kvp =>
                                    {
                                        // The test is a case-insensitive substring check, so
                                        // "{__payload.id}" counts as request data while
                                        // "{orders.id}" blocks parallel mode.
                                        return kvp.Value.StartsWith('{') && !parameters.Any(param => kvp.Value.Contains(param, StringComparison.InvariantCultureIgnoreCase));
                                    });
                                    if (validMap != null && validMap.Count() > 0)
                                    {
                                        isParallel = false;
                                    }
                                }
                                var matchedParam = Regex.Matches(path, param_exp, RegexOptions.Multiline);
                                if (matchedParam != null && matchedParam.Count() > 0)
                                {
                                    var validParamAsPerInternalAPI = matchedParam.Where(rv =>
                                    {
                                        return !parameters.Any(param => rv.Value.Contains(param, StringComparison.InvariantCultureIgnoreCase));
                                    });
                                    if (validParamAsPerInternalAPI != null && validParamAsPerInternalAPI.Count() > 0)
                                    {
                                        isParallel = false;
                                    }
                                }
                                // IsParallel is set to true here and never to false, so a stage
                                // that fails the checks keeps the value read from JSON, false when
                                // absent.
                                if (isParallel)
                                {
                                    stage.IsParallel = true;
                                }
                            }
                        }
                    }
                }
                return output;
            }
            catch (Exception ex)
            {
                // Every failure, including the empty-file case above, is rethrown as a
                // HandlerException carrying the file path and the original message.
                throw new HandlerException(HandlerError.MALFORMED_RESPONSE_PAYLOAD, 1, "Map File Parsing failed for filePath " + filePath + " with following exception " + ex.Message,
                    null, nameof(ParseFile));
            }
        }
    }
}
