/*
 * One step of a map's pipeline: the internal call, its templates, parameters, headers and StoreAs
 * key. MapFileParser fills OutApiPathAndQueryTemplate, which JSON ignores, and may set IsParallel,
 * which JSON can also supply.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace GALLANIX.ApiTemplateMapper.Models
{
    class Stage
    {
        public string Id { get; set; }
        [JsonProperty(Required = Required.Always)]
        public string InternalAPI { get; set; }
        public string ReqTemplate { get; set; }
        public string RespTemplate { get; set; }
        public IDictionary<string, string> InternalParamMap { get; set; }
        public IDictionary<string, string> InternalHeaders { get; set; }
        public bool IsParallel { get; set; }
        public string StoreAs { get; set; }
        [JsonIgnore]
        public string OutApiPathAndQueryTemplate { get; set; }
    }
}
