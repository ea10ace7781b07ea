using Newtonsoft.Json;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace GALLANIX.ApiTemplateMapper.Models
{
    class Definition
    {
        /// <summary>
        /// Format "METHOD /path/{param}"; the second token becomes the route regex.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public string RequestAPI { get; set; }
        [JsonProperty(Required = Required.Always)]
        public string InternalAPI { get; set; }
        public string ReqTemplate { get; set; }
        public string RespTemplate { get; set; }
        //current templating engine do not support dynamic key name, workaround + limitation is it can support param val input as dynamic value
        public IDictionary<string, string> InternalParamMap { get; set; }
        public IDictionary<string, string> InternalHeaders { get; set; }
        public string StoreAs { get; set; }
        /// <summary>
        /// The key is a JSONPath rule, optionally prefixed with "!", and the value lists the stage
        /// ids that rule gates.
        /// </summary>
        public IDictionary<string, List<string>> PipelineExecRule { get; set; }
        /// <summary>
        /// After parsing, element 0 is always the stage built from the top-level fields.
        /// </summary>
        public List<Stage> PipeOutputTo { get; set; }
        //jsonignore is added --> dont want this to appear in any serialization/deserialization as this is to be used internally 
        [JsonIgnore]
        public Regex InPathRegex { get; set; }
        [JsonIgnore]
        public List<string> InPathParams { get; set; }
    }
}
