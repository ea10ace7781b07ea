/*
 * Contract for one resolved pipeline stage: renders request and response bodies, gives the
 * outgoing method, path, parameters and headers, and exposes the pipeline data dictionary that
 * TemplateManager shares across a request's stages.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace GALLANIX.ApiTemplateMapper
{
    public interface ITemplateInfo
    {
        string RenderRequest(string source);
        string RenderResponse(string source);
        string GetOutHttpMethod();
        string GetOutPath();
        NameValueCollection GetOutParameters();
        ConcurrentDictionary<string, object> GetPipelineData();
        void SetPipelineData(ConcurrentDictionary<string, object> Pipeline);
        string GetOutputAsParam();
        string GetStageName();
        IDictionary<string, string> GetHeaders();
        bool IsParallel();
    }
}
