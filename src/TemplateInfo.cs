using GALLANIX.ApiTemplateMapper.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace GALLANIX.ApiTemplateMapper
{
    /// <summary>
    /// One stage of a matched map; its bodies, path and query values are rendered against the
    /// pipelineData shared by all stages of the request.
    /// </summary>
    class TemplateInfo : ITemplateInfo
    {
        /// <summary>
        /// Outbound path and query values with their "{{placeholder}}" templates, as MapFileParser
        /// serializes them into Stage.OutApiPathAndQueryTemplate.
        /// </summary>
        public class PathAndQueryParams
        {
            public string Path { get; set; }
            public Dictionary<string, string> QueryParams { get; set; }
        }

        private string reqTemplate;
        private string respTemplate;
        private Stage stage;
        private ConcurrentDictionary<string, object> pipelineData;

        public TemplateInfo(Definition map, string reqTemplate, string respTemplate, Stage stage, ConcurrentDictionary<string, object> pipelineData)
        {
            this.reqTemplate = reqTemplate;
            this.respTemplate = respTemplate;
            this.stage = stage;
            this.pipelineData = pipelineData;
        }

        public string RenderRequest(string source)
        {
            return Render(source, reqTemplate);
        }

        public string RenderResponse(string source)
        {
            return Render(source, respTemplate);
        }

        private string Render(string source, string template)
        {
            // A stage that names no template passes the body on unchanged.
            if (string.IsNullOrEmpty(template))
            {
                return source;
            }
            return TemplateRenderer.Convert(source, template, pipelineData);
        }

        public string GetOutHttpMethod()
        {
            return stage.InternalAPI.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)[0];
        }

        public string GetOutPath()
        {
            return RenderPathAndQuery().Path;
        }

        public NameValueCollection GetOutParameters()
        {
            var output = new NameValueCollection();
            foreach (var kvp in RenderPathAndQuery().QueryParams)
            {
                output.Add(kvp.Key, kvp.Value);
            }
            return output;
        }

        private PathAndQueryParams RenderPathAndQuery()
        {
            // Rendered at each call, so an output stored by an earlier stage is seen.
            return JsonConvert.DeserializeObject<PathAndQueryParams>(TemplateRenderer.Convert(null, stage.OutApiPathAndQueryTemplate, pipelineData));
        }

        public ConcurrentDictionary<string, object> GetPipelineData()
        {
            return pipelineData;
        }

        public void SetPipelineData(ConcurrentDictionary<string, object> Pipeline)
        {
            pipelineData = Pipeline;
        }

        public string GetOutputAsParam()
        {
            return stage.StoreAs;
        }

        public string GetStageName()
        {
            return stage.Id;
        }

        public IDictionary<string, string> GetHeaders()
        {
            return stage.InternalHeaders;
        }

        public bool IsParallel()
        {
            return stage.IsParallel;
        }
    }
}
