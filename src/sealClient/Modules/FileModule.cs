/*
 * Exposes three HTTP endpoints under the "seal/file" base path for loading, reloading and printing
 * files. Each endpoint reads its input from the request, hands the work to FileService and wraps
 * the outcome in a CustomResult. A BusinessException keeps its own code and message, and any other
 * exception is reported as code 4000. Util.RefuseOrigin runs before every route, and CORS headers
 * are added to every response afterwards.
 */
using Nancy;
using Nancy.Extensions;
using NLog;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using sealClient.control.result;
using sealClient.exception;
using sealClient.service.seal;
using sealClient.utils;
using System;

namespace sealClient.Modules
{
    public class FileModule : NancyModule
    {
        private ILogger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The base path prefixes every route below, so the first handler answers POST
        /// seal/file/loadFile.
        /// </summary>
        public FileModule() : base("seal/file")
        {
            /**
            * @description 导入文件
            */
            Post["/loadFile"] = p =>
            {
                try
                {
                    var param = Request.Body.AsString();
                    log.Info("seal/file/loadFile  param={}", param);
                    // The whole body goes to LoadFile as one JObject. A body that parses to a JSON
                    // array fails this cast, and the catch below reports it as code 4000.
                    JObject filePath = (JObject)JsonConvert.DeserializeObject(param);
                    return CustomResult.success(FileService.LoadFile(filePath));
                }
                catch (BusinessException be)
                {
                    return CustomResult.failed(be.getCode(), be.Message);
                }
                catch (Exception e)
                {
                    log.Info(e.Message);
                    log.Info(e.StackTrace);
                    // Only the message and stack trace are logged here; the caller just gets the
                    // generic code 4000 with the exception message.
                    return CustomResult.failed(4000, e.Message);
                }

            };
            /**
             * @description 重新导入文件
             */
            Post["/reLoadFile"] = p => {
                try
                {
                    var param = Request.Body.AsString();
                    log.Info("reloadFile@start param={}", param);
                    JObject filePathJSON = (JObject)JsonConvert.DeserializeObject(param);
                    // Missing keys fall back to null and false instead of throwing, so a body of
                    // {} calls ReLoadFile(null, false).
                    var filePath = filePathJSON.Property("fileId")==null? null:filePathJSON.Value<String>("fileId");
                    var recoverFile = filePathJSON.Property("recoverFile") == null ? false : filePathJSON.Value<Boolean>("recoverFile");
                    return CustomResult.success(FileService.ReLoadFile(filePath, recoverFile));
                }
                catch (BusinessException be)
                {
                    log.Info("reLoadFile BusinessException e.Message:"+be.Message);
                    return CustomResult.failed(be.getCode(), be.Message);
                }
                catch (Exception e)
                {
                    log.Info("reLoadFile Exception e.Message:" + e.Message);
                    return CustomResult.failed(4000, e.Message);
                }
            };
            /**
             * @description 打印文件
             */
            Get["/print"] = p =>
            {
                try
                {
                    log.Info("print start");
                   FileService.FilePrint((string)Request.Query["fileId"]);
                    // Success carries no data; the lack of an exception is the only sign that
                    // printing went through.
                    return CustomResult.success(null);
                }
                catch (BusinessException be)
                {
                    log.Info("print BusinessException e.Message:" + be.Message);
                    return CustomResult.failed(be.getCode(), be.Message);
                }
                catch (Exception e)
                {
                    log.Info("print Exception e.Message:" + e.Message);
                    return CustomResult.failed(4000, e.Message);
                }
            };
            // In Nancy, if a Before hook returns a response, the route is skipped and that
            // response is sent instead.
            Before.AddItemToEndOfPipeline(Util.RefuseOrigin);
            // The headers are added to failed results too, since handlers return them as ordinary
            // responses. The allowed origin is chosen per request, and Vary: Origin keeps caches
            // from serving one origin's headers to another.
            After.AddItemToEndOfPipeline((ctx) => ctx.Response.WithHeader("Access-Control-Allow-Origin", Util.AllowOrigin(ctx))
                   .WithHeader("Access-Control-Allow-Credentials", "true")
                   .WithHeader("Access-Control-Allow-Methods", "*")
                   .WithHeader("Access-Control-Max-Age", "3600")
                   .WithHeader("Access-Control-Allow-Headers", "*")
                   .WithHeader("Access-Control-Expose-Headers", "X-forwared-port, X-forwarded-host")
                   .WithHeader("Vary", "Origin, Access-Control-Request-Methods, Access-Control-Request-Headers"));

        }
    }
}
