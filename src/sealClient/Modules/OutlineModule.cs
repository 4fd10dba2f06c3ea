/*
 * Serves one POST endpoint under seal/outline. The endpoint parses the request body as a JSON
 * object, passes it to OutlineService.getOutlineList and returns the result wrapped by
 * CustomResult. Hooks run Util.RefuseOrigin before the route and add CORS headers after it.
 */
using System;
using Nancy;
using NLog;
using sealClient.control;
using Nancy.IO;
using Nancy.Extensions;
using sealClient.utils;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using sealClient.control.result;
using sealClient.exception;
using sealClient.service;
using sealClient.service.seal;

namespace sealClient.Modules
{
    public class OutlineModule : NancyModule
    {

        private NLog.ILogger log = LogManager.GetCurrentClassLogger();

        public OutlineModule()
            : base("seal/outline")
        {
            
            Post["/getOutlineList"] = p =>
            {
                // The body is parsed before the try block, so a body that is not a JSON object
                // throws here and is not turned into a CustomResult.
                var param = (JObject)JsonConvert.DeserializeObject(Request.Body.AsString());
                string result;
                try
                {
                    var data = OutlineService.getOutlineList(param);
                    result = CustomResult.success(data);
                }
                catch (BusinessException be)
                {
                    result = CustomResult.failed(be.getCode(), be.Message);
                }
                catch (Exception e)
                {
                    // Any exception other than BusinessException is reported with the generic code
                    // 4000 and its own message.
                    result = CustomResult.failed(4000, e.Message);
                }
                return result;
            };


            // In Nancy, a non-null response from a before hook ends the request without running
            // the route.
            Before.AddItemToEndOfPipeline(Util.RefuseOrigin);
            // Runs for every response from this module, failed results included, and sets
            // Allow-Origin to whatever Util.AllowOrigin computes from the request context.
            After.AddItemToEndOfPipeline((ctx) =>
            {

                ctx.Response
                       .WithHeader("Access-Control-Allow-Origin", Util.AllowOrigin(ctx))
                       .WithHeader("Access-Control-Allow-Credentials", "true")
                       .WithHeader("Access-Control-Allow-Methods", "*")
                       .WithHeader("Access-Control-Max-Age", "3600")
                       .WithHeader("Access-Control-Allow-Headers", "*")
                       .WithHeader("Access-Control-Expose-Headers", "X-forwared-port, X-forwarded-host")
                       .WithHeader("Vary", "Origin, Access-Control-Request-Methods, Access-Control-Request-Headers");
            });

        }

    }

}
