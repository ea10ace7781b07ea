/*
 * Drives TemplateManager through the same calls the web server makes. Each test writes map and
 * template files into a fresh home folder, then resets and reinitializes the static manager. It
 * then asks for the stages of a method, path, payload and query. The tests check routing, gating
 * by PipelineExecRule, outbound call rendering, body templates, chaining through pipeline data and
 * which stages are flagged parallel.
 */
using CvEntitiesMsg;
using GALLANIX.WebServer.Handlers;
using GALLANIX.WebServer.Services;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using Xunit;

// TemplateManager is static, so the tests load their files one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GALLANIX.ApiTemplateMapper.Tests
{
    public class TemplateManagerTests
    {
        /// <summary>
        /// Writes the files into a new GalaxyHomeDir/ApiTemplates and initializes TemplateManager
        /// from it, as the web server does.
        /// </summary>
        private static void Load(params (string Name, string Content)[] files)
        {
            // A random folder name per load keeps files written by earlier tests out of this load.
            var home = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(home, "ApiTemplates"));
            foreach (var file in files)
            {
                File.WriteAllText(Path.Combine(home, "ApiTemplates", file.Name), file.Content);
            }
            var config = new ConfigurationBuilder()
                .AddInMemoryCollection(new Dictionary<string, string> { [ConfigurationKey.GalaxyHomeDir] = home })
                .Build();
            // Clearing the flag before Initialize lets each test load its own files into the
            // static manager; the failure test checks that the flag is still false after a throw.
            TemplateManager.isinitialized = false;
            TemplateManager.Initialize(config, new ConsoleLoggerService());
        }

        private static List<ITemplateInfo> Get(string method, string path, string payload = "{}", string query = "")
        {
            // An empty query string gives an empty collection, so such calls have no __queryParams
            // values.
            var queryParameters = System.Web.HttpUtility.ParseQueryString(query);
            return TemplateManager.GetTemplateInfo(method, path, ReadObject(payload), queryParameters);
        }

        private static IDictionary<string, object> ReadObject(string json)
        {
            return JsonConvert.DeserializeObject<IDictionary<string, object>>(json, new DictionaryConverter());
        }

        private static string Names(List<ITemplateInfo> stages)
        {
            return string.Join(",", stages.Select(stage => stage.GetStageName()));
        }

        [Fact]
        public void Load_ReadsEveryMapAndTemplateFile()
        {
            // Every map file is read. The ReqTemplate 't.body' is looked up as tag "body" in
            // t.liquid, and the map files' single-quoted JSON is accepted.
            Load(("a.json", "[{ 'RequestAPI': 'GET /a', 'InternalAPI': 'GET /in/a' }]"),
                ("b.json", "[{ 'RequestAPI': 'GET /b', 'InternalAPI': 'GET /in/b', 'ReqTemplate': 't.body' }]"),
                ("t.liquid", "#tag body\nfrom t\n#endtag"));

            Assert.Equal("/in/a", Get("GET", "/a")[0].GetOutPath());
            Assert.Equal("from t", Get("GET", "/b")[0].RenderRequest("{}"));
        }

        [Theory]
        [InlineData("maps.json", "")]
        [InlineData("maps.json", "[{ 'RequestAPI': 'GET /a' }]")]
        [InlineData("t.liquid", "")]
        public void Load_EmptyOrMalformedFileThrowsNamingIt(string name, string content)
        {
            // The three cases are an empty map file, a map entry without InternalAPI and an empty
            // template file; each must throw a HandlerException whose message names the file.
            var ex = Assert.Throws<HandlerException>(() => Load((name, content)));

            Assert.Contains(name, ex.Message);
            Assert.False(TemplateManager.isinitialized);
        }

        [Fact]
        public void Route_PicksFirstMatchingMapAndOrdersItsStages()
        {
            // The POST entry fails on method, and the third entry repeats the second's pattern, so
            // only the first GET match should win.
            Load(("maps.json", @"[
                { 'RequestAPI': 'POST /users/{id}', 'InternalAPI': 'GET /wrong' },
                { 'RequestAPI': 'GET /users/{id}/orders/{order}', 'InternalAPI': 'GET /in/{__pathParams.id}/{__pathParams.order}',
                  'PipeOutputTo': [ { 'Id': 'one', 'InternalAPI': 'GET /one' }, { 'Id': 'two', 'InternalAPI': 'GET /two' } ] },
                { 'RequestAPI': 'GET /users/{id}/orders/{order}', 'InternalAPI': 'GET /second' }
            ]"));

            // No leading slash is given, yet the path still matches.
            var stages = Get("GET", "users/7/orders/9");

            // The map's own stage comes first as "default", followed by the PipeOutputTo stages in
            // their listed order.
            Assert.Equal("default,one,two", Names(stages));
            // The path parameters id=7 and order=9 fill the outbound path template.
            Assert.Equal("/in/7/9", stages[0].GetOutPath());
            // An extra trailing segment, an extra leading segment and a different method each give
            // null.
            Assert.Null(Get("GET", "/users/7/orders/9/more"));
            Assert.Null(Get("GET", "/x/users/7/orders/9"));
            Assert.Null(Get("DELETE", "/users/7/orders/9"));
        }

        [Fact]
        public void Gate_LeavesOutStagesWhoseRulesFail()
        {
            // Each rule maps a JSONPath to the ids of the stages it gates, and a leading '!'
            // negates it. The default stage is kept in both calls.
            Load(("maps.json", @"[{ 'RequestAPI': 'GET /a', 'InternalAPI': 'GET /in',
                'PipeOutputTo': [ { 'Id': 'on', 'InternalAPI': 'GET /on' }, { 'Id': 'off', 'InternalAPI': 'GET /off' } ],
                'PipelineExecRule': { '$.__payload.flag': [ 'on' ], '!$.__payload.flag': [ 'off' ] } }]"));

            Assert.Equal("default,on", Names(Get("GET", "/a", "{ 'flag': true }")));
            Assert.Equal("default,off", Names(Get("GET", "/a", "{ 'flag': false }")));
        }

        [Fact]
        public void Gate_NonBooleanMatchPassesEvenNegatedAndNoMatchNeverPasses()
        {
            Load(("maps.json", @"[{ 'RequestAPI': 'GET /a/{id}', 'InternalAPI': 'GET /in',
                'PipeOutputTo': [ { 'Id': 'value', 'InternalAPI': 'GET /1' }, { 'Id': 'notValue', 'InternalAPI': 'GET /2' },
                    { 'Id': 'missing', 'InternalAPI': 'GET /3' }, { 'Id': 'either', 'InternalAPI': 'GET /4' } ],
                'PipelineExecRule': { '$.__pathParams.id': [ 'value', 'either' ], '!$.__queryParams.q': [ 'notValue', 'either' ],
                    '$.__payload.absent': [ 'missing' ] } }]"));

            // Tracing the rules: id "5" matches but is not boolean, so "value" passes. q "x" also
            // passes despite the '!', so "notValue" is kept. $.__payload.absent finds nothing, so
            // "missing" is dropped. "either" stays with both of its rules passing.
            Assert.Equal("default,value,notValue,either", Names(Get("GET", "/a/5", "{}", "q=x")));
        }

        [Fact]
        public void OutboundCall_FilledFromRequestData()
        {
            // Param map values are templates: 'term' reads the query, 'size' reads the payload
            // number 3 as the string "3", and the literal '1' passes through unchanged.
            Load(("maps.json", @"[{ 'RequestAPI': 'GET /items/{id}', 'InternalAPI': 'PUT /svc/{__pathParams.id}/items',
                'InternalParamMap': { 'term': '{__queryParams.q}', 'size': '{__payload.size}', 'fixed': '1' },
                'InternalHeaders': { 'X-Key': 'k' }, 'StoreAs': 'items' }]"));

            var stage = Get("GET", "/items/42", "{ 'size': 3 }", "q=shoes").Single();

            Assert.Equal("PUT", stage.GetOutHttpMethod());
            Assert.Equal("/svc/42/items", stage.GetOutPath());
            var parameters = stage.GetOutParameters();
            Assert.Equal(new[] { "shoes", "3", "1" }, new[] { parameters["term"], parameters["size"], parameters["fixed"] });
            Assert.Equal("k", stage.GetHeaders()["X-Key"]);
            Assert.Equal("default", stage.GetStageName());
            Assert.Equal("items", stage.GetOutputAsParam());
        }

        [Fact]
        public void Templates_RenderBodiesFromGroupOrDefaultFile()
        {
            // Plain 'body' is read from default.liquid, while 'grp.body' is read from grp.liquid.
            Load(("maps.json", @"[{ 'RequestAPI': 'POST /a/{id}', 'InternalAPI': 'POST /in', 'ReqTemplate': 'body', 'RespTemplate': 'grp.body',
                'PipeOutputTo': [ { 'Id': 'plain', 'InternalAPI': 'POST /plain' } ] }]"),
                ("default.liquid", "#tag body\n{{ a.b[1].c }}-{{ __pathParams.id }}-{{ __queryParams.q }}\n#endtag"),
                ("grp.liquid", "#tag body\n{{ out }}/{{ __payload.a.b[0].c }}\n#endtag"));

            var stages = Get("POST", "/a/5", "{ 'a': { 'b': [ { 'c': 1 }, { 'c': 2 } ] } }", "q=x");

            // The request template reads a.b[1].c from the body given here (2), path id 5 and
            // query q=x, giving "2-5-x".
            Assert.Equal("2-5-x", stages[0].RenderRequest("{ 'a': { 'b': [ { 'c': 1 }, { 'c': 2 } ] } }"));
            // The response template mixes the response's "out" ("r") with the request payload's
            // a.b[0].c (1), giving "r/1".
            Assert.Equal("r/1", stages[0].RenderResponse("{ 'out': 'r' }"));
            // Stage "plain" names no template, so its body passes through unchanged.
            Assert.Equal("{ 'raw': 1 }", stages[1].RenderRequest("{ 'raw': 1 }"));
        }

        [Fact]
        public void Templates_SkipCommentLinesAndDropTagWithoutEnd()
        {
            Load(("maps.json", @"[{ 'RequestAPI': 'GET /a', 'InternalAPI': 'GET /in', 'ReqTemplate': 'kept', 'RespTemplate': 'open' }]"),
                ("default.liquid", "// a comment\n#tag kept\nfirst\n// inside\nsecond\n#endtag\n#tag open\nnever closed"));

            var stage = Get("GET", "/a").Single();

            // Lines starting with "//" are dropped inside and outside tags, and a tag's lines are
            // joined with no separator, giving "firstsecond".
            Assert.Equal("firstsecond", stage.RenderRequest("{}"));
            // Tag "open" has no #endtag, and the response comes back unchanged.
            Assert.Equal("{ 'x': 1 }", stage.RenderResponse("{ 'x': 1 }"));
        }

        [Fact]
        public void Chain_StoredOutputFillsLaterStage()
        {
            Load(("maps.json", @"[{ 'RequestAPI': 'GET /a', 'InternalAPI': 'GET /in', 'StoreAs': 'acct',
                'PipeOutputTo': [ { 'Id': 'next', 'InternalAPI': 'GET /orders/{acct.number}', 'ReqTemplate': 'req' } ] }]"),
                ("default.liquid", "#tag req\n{{ acct.name }}\n#endtag"));
            var stages = Get("GET", "/a");

            // Stores the parsed response under the StoreAs key, as Program does after a call. The
            // pipeline data is shared, so stage "next" sees "acct".
            stages[0].GetPipelineData()[stages[0].GetOutputAsParam()] = ReadObject("{ 'number': 'A7', 'name': 'Ann' }");

            // The path is rendered at call time from acct.number "A7"; the request template reads
            // acct.name "Ann".
            Assert.Equal("/orders/A7", stages[1].GetOutPath());
            Assert.Equal("Ann", stages[1].RenderRequest("{}"));
        }

        [Fact]
        public void Parallel_OnlyLaterGetStagesReadingRequestData()
        {
            Load(("maps.json", @"[{ 'RequestAPI': 'GET /a/{id}', 'InternalAPI': 'GET /in',
                'PipeOutputTo': [
                    { 'Id': 'request', 'InternalAPI': 'GET /r/{__pathParams.id}', 'InternalParamMap': { 'q': '{__queryParams.q}', 'f': 'x' } },
                    { 'Id': 'pathOutput', 'InternalAPI': 'GET /p/{acct.id}' },
                    { 'Id': 'queryOutput', 'InternalAPI': 'GET /q', 'InternalParamMap': { 'q': '{acct.id}' } },
                    { 'Id': 'post', 'InternalAPI': 'POST /r/{__pathParams.id}' } ] }]"));

            // Only "request" is flagged. It is a GET that reads only path and query values and a
            // literal. "pathOutput" and "queryOutput" read an earlier stage's output, and "post"
            // uses POST.
            var parallel = Get("GET", "/a/1").Where(stage => stage.IsParallel()).ToList();

            Assert.Equal("request", Names(parallel));
        }
    }
}
