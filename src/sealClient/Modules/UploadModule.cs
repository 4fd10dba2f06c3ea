/*
 * Handles file transfer under seal/upload. uploadFile, saveLocal and saveFileToLocal parse the
 * request body as a JSON object and delegate to UploadService, mapping BusinessException to its
 * code and any other exception to 4000 after logging its message. openFile instead takes multipart
 * files and writes them under the application's webapp\temp folder. The same origin check and CORS
 * headers as the other modules wrap every request.
 */
using System;
using System.Collections.Generic;
using Nancy;
using NLog;
using sealClient.control;
using System.IO;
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
    public class UploadModule : NancyModule
    {

        private NLog.ILogger log = LogManager.GetCurrentClassLogger();

        public UploadModule()
            : base("seal/upload")
        {
            //文件上传
            Post["/uploadFile"] = p =>
            {
                //传入参数转换
                var param = (JObject)JsonConvert.DeserializeObject(Request.Body.AsString());
                string result;
                try
                {
                    var data = UploadService.UploadFile(param);
                    result = CustomResult.success(data);
                }
                catch (BusinessException be)
                {
                    result = CustomResult.failed(be.getCode(), be.Message);
                }
                catch (Exception e)
                {
                    // Only the exception message is logged, at Info level, not the stack trace.
                    log.Info(e.Message);
                    result = CustomResult.failed(4000, e.Message);

                }
                return result;
            };

            Post["/openFile"] = p =>
            {
                // The target folder is resolved from the executable's startup directory.
                // FileStream throws if the folder does not exist, and no try here catches that.
                String path = Path.Combine(System.Windows.Forms.Application.StartupPath, "webapp\\temp");
                String fileUri = null;
                foreach (var postedFile in Request.Files)
                {
                    // Path.GetFileName keeps only the last segment of the client-supplied name, so
                    // every file is written directly into temp.
                    var openPath = Path.Combine(path, Path.GetFileName(postedFile.Name));
                    // FileMode.Create overwrites an existing file with the same name, so two
                    // uploads named a.pdf leave only the later one.
                    using (var fileStream = new FileStream(openPath, FileMode.Create))
                    {
                        postedFile.Value.CopyTo(fileStream);
                    }
                    // Overwritten on each pass, so with several files only the last path is
                    // returned.
                    fileUri = openPath;
                }
                // With no posted files the loop never runs, and success is returned with a null
                // path.
                return CustomResult.success(fileUri);
            };


            Post["/saveLocal"] = p =>
            {
                //传入参数转换
                var param = (JObject)JsonConvert.DeserializeObject(Request.Body.AsString());
                string result;
                try
                {
                    // Delegates to UploadService.SaveLocal, the same call saveFileToLocal makes,
                    // so the two routes behave identically.
                    var data = UploadService.SaveLocal(param);
                    result = CustomResult.success(data);
                }
                catch (BusinessException be)
                {
                    result = CustomResult.failed(be.getCode(), be.Message);
                }
                catch (Exception e)
                {
                    log.Info(e.Message);
                    result = CustomResult.failed(4000, e.Message);

                }
                return result;
            };


            Post["/saveFileToLocal"] = p =>
            {
                //传入参数转换
                var param = (JObject)JsonConvert.DeserializeObject(Request.Body.AsString());
                string result;
                try
                {
                    var data = UploadService.SaveLocal(param);
                    result = CustomResult.success(data);
                }
                catch (BusinessException be)
                {
                    result = CustomResult.failed(be.getCode(), be.Message);
                }
                catch (Exception e)
                {
                    log.Info(e.Message);
                    result = CustomResult.failed(4000, e.Message);

                }
                return result;
            };


            // Same before hook and CORS after hook as the other modules; a response from
            // RefuseOrigin stops the route from running.
            Before.AddItemToEndOfPipeline(Util.RefuseOrigin);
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
