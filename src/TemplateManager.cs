/*
 * Holds the process-wide API maps and Liquid templates and resolves an incoming request to the
 * stages it should run. Initialize loads every *.json map and *.liquid template from the
 * ApiTemplates folder under the configured home directory into static collections. GetTemplateInfo
 * then picks the first map whose method and path regex match, seeds shared pipeline data from the
 * request, and turns each stage that passes its execution rules into a TemplateInfo. Before
 * Initialize the map list is empty, so GetTemplateInfo returns null.
 */
using GALLANIX.ApiTemplateMapper.Models;
using GALLANIX.WebServer.Services;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace GALLANIX.ApiTemplateMapper
{
    public class TemplateManager
    {
        private static string defaultTemplateGroup = "default";
        static List<Definition> maps = new List<Definition>();
        /// <summary>
        /// Keyed by .liquid file name without extension, then by tag name; "default" is the group
        /// used when a template reference has no dot.
        /// </summary>
        static IDictionary<string, IDictionary<string, string>> templateDict = new Dictionary<string, IDictionary<string, string>>();
        /// <summary>
        ///   This flag is to be reset to false by whom ever is trying to reinitialize this instance
        /// </summary>
        static object lockobj = new Object();
        /// <summary>
        /// Checked before and again inside the lock so one thread loads the files; setting it back
        /// to false makes the next Initialize clear and reload everything.
        /// </summary>
        public static bool isinitialized = false;

        protected static ICVManagedLoggerService Logger;


        public static void Initialize(IConfiguration config, ICVManagedLoggerService loggerService)
        {
            //Thread Safe Singleton Initialization pattern
            if (!isinitialized)
            {
                lock (lockobj)
                {
                    if (!isinitialized)
                    {
                        maps.Clear();
                        templateDict.Clear();
                        //Populate all Map files as is and keep it ready 
                        foreach (var file in Directory.GetFiles(Path.Combine(config[ConfigurationKey.GalaxyHomeDir], "ApiTemplates"), "*.json"))
                        {
                            // A parse failure in any file escapes as HandlerException, leaving
                            // isinitialized false and the collections partly filled until the next
                            // call clears them.
                            maps.AddRange(MapFileParser.ParseFile(file));
                        }

                        foreach (var file in Directory.GetFiles(Path.Combine(config[ConfigurationKey.GalaxyHomeDir], "ApiTemplates"), "*.liquid"))
                        {
                            templateDict.Add(Path.GetFileNameWithoutExtension(file), TemplateFileParser.ParseFile(file));
                        }
                        Logger = loggerService;
                        isinitialized = true;
                    }
                }
            }
        }
        public static List<ITemplateInfo> GetTemplateInfo(string httpMethod, string path, IDictionary<string, object> jsonPayload, NameValueCollection queryParameters)
        {
            if (!path.StartsWith('/'))
            {
                path = "/" + path;
            }
            Match rMatch = null;
            // FirstOrDefault stops at the first map that matches, so rMatch, set inside the
            // predicate, is that map's match; earlier-loaded maps win.
            var map = maps.Where(map =>
            {
                var API = map.RequestAPI.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (!httpMethod.Equals(API[0], StringComparison.InvariantCultureIgnoreCase))
                    return false;
                rMatch = map.InPathRegex.Match(path);
                return rMatch.Success;
            }).FirstOrDefault();
            if (map != null)
            {
                Logger.Write(Severity.Info, "Match found for the incoming API " + map.RequestAPI, "GetTemplateInfo");
                IDictionary<string, string> pathParams = new Dictionary<string, string>();
                if (rMatch?.Success ?? false)
                {
                    foreach (var pathparam in map.InPathParams)
                    {
                        // Reads each named group from the path match, e.g.
                        // "^/orders/(?<id>[^\/]+)$" on "/orders/42" gives id = "42".
                        pathParams[pathparam] = rMatch.Groups[pathparam].Value;
                    }
                }
                // This single dictionary goes to every TemplateInfo built below, seeded with the
                // three keys MapFileParser treats as request data.
                ConcurrentDictionary<string, object> pipelineData = new ConcurrentDictionary<string, object>();
                pipelineData.TryAdd("__pathParams", pathParams);
                pipelineData.TryAdd("__queryParams", queryParameters.ToDict());
                pipelineData.TryAdd("__payload", jsonPayload);
                // A JSON snapshot taken now, so execution rules see only these request values and
                // nothing added to pipelineData later.
                var jobj = JObject.FromObject(pipelineData);
                List<ITemplateInfo> templateInfoList = new List<ITemplateInfo>();
                foreach (var stage in map.PipeOutputTo)
                {
                    var reqSrc = stage.ReqTemplate?.Split(".");
                    string reqTemplate = "";
                    if (reqSrc != null)
                    {
                        Logger.Write(Severity.Info, "Request Template source is provided as :" + string.Join(",", reqSrc), "GetTemplateInfo");
                        // "group.name" looks up tag name in group.liquid, while "name" alone uses
                        // default.liquid; an unknown group leaves the template empty, but a known
                        // group with an unknown tag sets it to null through the out parameter.
                        templateDict.TryGetValue(reqSrc.Length > 1 ? reqSrc[0] : defaultTemplateGroup, out var templateGroup);
                        templateGroup?.TryGetValue(reqSrc.Length > 1 ? reqSrc[1] : reqSrc[0], out reqTemplate);
                    }
                    var respSrc = stage.RespTemplate?.Split(".");
                    string respTemplate = "";
                    if (respSrc != null)
                    {
                        Logger.Write(Severity.Info, "Response Template source is provided as :" + string.Join(",", respSrc), "GetTemplateInfo");
                        templateDict.TryGetValue(respSrc.Length > 1 ? respSrc[0] : defaultTemplateGroup, out var templateGroup);
                        templateGroup?.TryGetValue(respSrc.Length > 1 ? respSrc[1] : respSrc[0], out respTemplate);
                    }
                    // Rules are the PipelineExecRule keys whose stage-Id list contains this
                    // stage's Id; a stage named by no rule always runs.
                    var rules = map.PipelineExecRule?.Where(x =>
                    {
                        return x.Value.Contains(stage.Id ?? string.Empty);
                    }).Select(kvp => kvp.Key).ToList();
                    if (rules == null || rules.Count == 0)
                    {
                        templateInfoList.Add(new TemplateInfo(map, reqTemplate, respTemplate, stage, pipelineData));
                        continue;
                    }
                    foreach (var rule in rules)
                    {
                        // Each rule is a JSONPath over the snapshot, optionally prefixed with "!";
                        // the first rule that passes adds the stage once, and a stage whose rules
                        // all fail is left out.
                        bool negateCondition = false;
                        var _rule = rule;
                        if (_rule.StartsWith("!"))
                        {
                            negateCondition = true;
                            _rule = _rule.Remove(0, 1);
                        }
                        var tokens = jobj.SelectTokens(_rule);
                        if (tokens.Any())
                        {
                            if (tokens.First().Type == JTokenType.Boolean)
                            {
                                var isPassed = (bool)tokens.First();
                                // Booleans combine with the negation by XOR: "$.__payload.notify"
                                // with notify true passes, while "!$.__payload.notify" gives true
                                // XOR true = false and moves to the next rule.
                                if (!(negateCondition ^ isPassed))
                                {
                                    continue;
                                }
                                templateInfoList.Add(new TemplateInfo(map, reqTemplate, respTemplate, stage, pipelineData));
                                break;
                            }
                            // A non-boolean match passes by existence alone; a leading "!" has no
                            // effect on it.
                            templateInfoList.Add(new TemplateInfo(map, reqTemplate, respTemplate, stage, pipelineData));
                            break;
                        }
                    }
                }
                return templateInfoList;
            }
            // Null means no map matched, unlike an empty list, which means a map matched but every
            // stage was filtered out.
            return null;
        }
    }
}
