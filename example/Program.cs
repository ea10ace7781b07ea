/*
 * Runs one incoming call through the maps from the command line and prints what the web server
 * would do with it. It loads the maps from the home dir in args[0], splits args[2] into path and
 * query, and gets the matched stages for the method in args[1] and the payload. For each stage it
 * prints the outbound call, query values, headers and rendered request body. It then reads one
 * response line from standard input and renders it. A stage with StoreAs puts the parsed response
 * into the pipeline data shared by all stages, so later stages can use it.
 */
using CvEntitiesMsg;
using GALLANIX.WebServer.Handlers;
using GALLANIX.WebServer.Services;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Web;

namespace GALLANIX.ApiTemplateMapper.Example
{
    /// <summary>
    /// Does the web server's part for one incoming call: maps it and runs its stages in order,
    /// reading each internal API's response body as a line from standard input.
    /// Usage: &lt;home dir&gt; &lt;METHOD&gt; &lt;path[?query]&gt; [&lt;JSON payload&gt;]
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            var config = new ConfigurationBuilder()
                .AddInMemoryCollection(new Dictionary<string, string> { [ConfigurationKey.GalaxyHomeDir] = args[0] })
                .Build();
            try
            {
                // A HandlerException here, as for an empty or malformed map or template file, is
                // printed and ends the run with exit code 1 before any routing.
                TemplateManager.Initialize(config, new ConsoleLoggerService());
            }
            catch (HandlerException ex)
            {
                Console.WriteLine(ex.Message);
                return 1;
            }
            // The split stops at the first '?', so "/items/42?q=shoes" gives "/items/42" and
            // "q=shoes"; with no '?' the query string is empty.
            var pathAndQuery = args[2].Split('?', 2);
            var queryParameters = HttpUtility.ParseQueryString(pathAndQuery.Length > 1 ? pathAndQuery[1] : "");
            var payload = args.Length > 3 ? args[3] : "{}";
            var stages = TemplateManager.GetTemplateInfo(args[1], pathAndQuery[0], ReadObject(payload), queryParameters);
            // Null means no map matched both the method and the path.
            if (stages == null)
            {
                Console.WriteLine("no match");
                return 1;
            }
            foreach (var stage in stages)
            {
                Console.WriteLine("stage " + stage.GetStageName() + ", parallel: " + stage.IsParallel());
                Console.WriteLine("  call: " + stage.GetOutHttpMethod() + " " + stage.GetOutPath());
                var parameters = stage.GetOutParameters();
                foreach (var key in parameters.AllKeys)
                {
                    Console.WriteLine("  query: " + key + "=" + parameters[key]);
                }
                // Null headers are replaced by an empty dictionary, so the loop simply runs zero
                // times.
                foreach (var header in stage.GetHeaders() ?? new Dictionary<string, string>())
                {
                    Console.WriteLine("  header: " + header.Key + ": " + header.Value);
                }
                Console.WriteLine("  request body: " + stage.RenderRequest(payload));
                Console.WriteLine("  response body? (one line)");
                // ReadLine returns null at the end of input, and the empty string is rendered
                // instead.
                var response = stage.RenderResponse(Console.ReadLine() ?? "");
                Console.WriteLine("  response: " + response);
                if (!string.IsNullOrEmpty(stage.GetOutputAsParam()))
                {
                    // Storing before the next iteration matters because later stages render their
                    // path and query at each call, so they see this value.
                    stage.GetPipelineData()[stage.GetOutputAsParam()] = ReadObject(response);
                }
            }
            return 0;
        }

        static IDictionary<string, object> ReadObject(string json)
        {
            return JsonConvert.DeserializeObject<IDictionary<string, object>>(json, new DictionaryConverter());
        }
    }
}
