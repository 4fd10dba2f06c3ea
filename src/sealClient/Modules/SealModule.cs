/*
 * Exposes the seal operations under seal/seal as HTTP routes. Each route reads the request body as
 * a JSON object, hands it to a SealService method (or to the HwPostilUtil singleton for
 * getCertInfo) and returns the outcome as a JSON string. BusinessException is mapped to
 * CustomResult.failed with its own code. Some routes parse and catch only inside try and also map
 * any other exception to code 4000. Others parse before try and catch only BusinessException, so
 * anything else is left to Nancy. The same before and after hooks as the other modules guard and
 * decorate every response.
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
using sealClient.pojo;

namespace sealClient.Modules
{
    public class SealModule : NancyModule
    {
        /// <summary>
        /// Records the raw request bodies of the search and signing routes at Info level.
        /// </summary>
        private NLog.ILogger log = LogManager.GetCurrentClassLogger();


        public SealModule()
            : base("seal/seal")
        {

            // Only BusinessException is converted to a failed result here; any other exception
            // leaves the handler.
            Get["/certInfo"] = p =>
            {

                string result;
                try
                {
                    var data = SealService.getUkeyCert();
                    result = CustomResult.success(data);
                }
                catch (BusinessException be)
                {
                    result = CustomResult.failed(be.getCode(), be.Message);
                }
                return result;
            };

            // Builds its own response instead of using CustomResult.success: code 0, a fixed
            // message, and a data object filled from the certificate that HwPostilUtil returns.
            Get["/getCertInfo"] = p =>
            {
                string result;
                try
                {
                    CertInfoEntity cert = HwPostilUtil.Instance().GetUkeyCert();
                    var data = new JObject();
                    data.Add("certBase64", cert.certData);
                    // certId and keySN below are both taken from keyNo.
                    data.Add("certId", cert.keyNo);
                    // Spaces are removed from the serial, so "1A 2B 3C" becomes "1A2B3C".
                    data.Add("certSN", cert.certSn.Replace(" ", ""));
                    data.Add("keySN", cert.keyNo);
                    data.Add("unitName", cert.subjectName);
                    data.Add("uniformSocialCreditCode", cert.userId);
                    data.Add("validityStartDate", Util.getTimeStamp(cert.dtStartDate));
                    data.Add("validityEndDate", Util.getTimeStamp(cert.dtEndDate));

                    JObject resdata = new JObject();
                    resdata.Add("code", 0);
                    resdata.Add("message", "成功");
                    resdata.Add("data", data);
                    // Serialized directly, so the response holds exactly the keys code, message
                    // and data.
                    result = JsonConvert.SerializeObject(resdata);
                }
                catch (BusinessException be)
                {
                    result = CustomResult.failed(be.getCode(), be.Message);
                }
                return result;
            };




            Post["/getUserSealList"] = p =>
            {
                //传入参数转换
                var param = (JObject)JsonConvert.DeserializeObject(Request.Body.AsString());
                string result;
                try
                {
                    // Only the exact, case-sensitive config value "server" selects the server-side
                    // list. A missing or empty value, or one like "Server", falls back to the key
                    // list.
                    if (!(String.IsNullOrEmpty(Util.GetConfigValue("SealSaveType"))) && Util.GetConfigValue("SealSaveType").Equals("server"))
                    {
                        var data = SealService.GetServerSealList(param);
                        result = CustomResult.success(data);
                    }
                    else
                    {
                        var data = SealService.GetKeySealList(param);
                        result = CustomResult.success(data);

                    }

                }
                catch (BusinessException be)
                {
                    result = CustomResult.failed(be.getCode(), be.Message);
                }
                return result;
            };





            // Parsing happens inside try here, so a body that is not valid JSON is answered with
            // code 4000 instead of escaping the handler.
            Post["/searchText"] = p =>
            {
                try
                {
                    //传入参数转换
                    string param = Request.Body.AsString();
                    // The raw body is logged before parsing, so it is recorded even when parsing
                    // then fails.
                    log.Info("查找文字param={}", param);
                    var multParam = (JObject)JsonConvert.DeserializeObject(param);
                    var data = SealService.SearchText(multParam);
                    return CustomResult.success(data);


                }
                catch (BusinessException be)
                {
                    return CustomResult.failed(be.getCode(), be.Message);
                }
                catch (Exception e)
                {
                    return CustomResult.failed(4000, e.Message);
                }

            };



            // Same flow as searchText: log the raw body, parse inside try, delegate to
            // SealService.SignSeal, and map business failures to their code and all others to
            // 4000.
            Post["/signSeal"] = p =>
            {
                try
                {
                    //传入参数转换
                    string param = Request.Body.AsString();
                    log.Info("统一签章-param={}", param);

                    var multParam = (JObject)JsonConvert.DeserializeObject(param);
                    var data = SealService.SignSeal(multParam);
                    return CustomResult.success(data);


                }
                catch (BusinessException be)
                {
                    return CustomResult.failed(be.getCode(), be.Message);
                }
                catch (Exception e)
                {
                    return CustomResult.failed(4000, e.Message);
                }

            };

            // Same shape as signSeal but delegates to SealService.SignSealTest.
            Post["/signSealTest"] = p =>
            {
                try
                {
                    //传入参数转换
                    string param = Request.Body.AsString();
                    log.Info("测试盖章-param={}", param);

                    var multParam = (JObject)JsonConvert.DeserializeObject(param);
                    var data = SealService.SignSealTest(multParam);
                    return CustomResult.success(data);

                }
                catch (BusinessException be)
                {
                    return CustomResult.failed(be.getCode(), be.Message);
                }
                catch (Exception e)
                {
                    return CustomResult.failed(4000, e.Message);
                }

            };

            // Same shape as signSeal but delegates to SealService.QrSignSeal.
            Post["/qrSignSeal"] = p =>
            {
                try
                {
                    //传入参数转换
                    string param = Request.Body.AsString();
                    log.Info("扫码统一签章-param={}", param);

                    var multParam = (JObject)JsonConvert.DeserializeObject(param);
                    var data = SealService.QrSignSeal(multParam);
                    return CustomResult.success(data);
                }
                catch (BusinessException be)
                {
                    return CustomResult.failed(be.getCode(), be.Message);
                }
                catch (Exception e)
                {
                    return CustomResult.failed(4000, e.Message);
                }

            };




            // Parses outside try and catches only BusinessException, so a malformed body or any
            // other exception from SignSealPosMulti is not wrapped in a CustomResult.
            Post["/signSealPtMulti"] = p =>
            {

                var param = (JObject)JsonConvert.DeserializeObject(Request.Body.AsString());
                string result;
                try
                {
                    var data = SealService.SignSealPosMulti(param);
                    result = CustomResult.success(data);
                }
                catch (BusinessException be)
                {
                    result = CustomResult.failed(be.getCode(), be.Message);
                }
                return result;

            };


            // Follows the same parse-outside-try pattern as signSealPtMulti, delegating to
            // SealService.verifySign.
            Post["/verifySign"] = p =>
            {

                var param = (JObject)JsonConvert.DeserializeObject(Request.Body.AsString());
                string result;
                try
                {
                    var data = SealService.verifySign(param);
                    result = CustomResult.success(data);
                }
                catch (BusinessException be)
                {
                    result = CustomResult.failed(be.getCode(), be.Message);
                }
                return result;

            };




            // Whatever the body holds, this route answers with a failed CustomResult carrying a
            // fixed message, and no service is called. The body is still parsed first, so one that
            // is not a JSON object throws before that answer is built.
            Post["/encryptFile"] = p =>
            {

                var param = (JObject)JsonConvert.DeserializeObject(Request.Body.AsString());
                string inputFilePath = param.Value<string>("inputFilePath");
                string outputFilePath = param.Value<string>("outputFilePath");
                string password = param.Value<string>("password");
                string result = CustomResult.failed("不支持此方法");
                return result;
            };




            // Behaves like encryptFile: always a failed result with the same fixed message.
            Post["/decryptFile"] = p =>
            {

                var param = (JObject)JsonConvert.DeserializeObject(Request.Body.AsString());
                string inputFilePath = param.Value<string>("inputFilePath");
                string outputFilePath = param.Value<string>("outputFilePath");
                string password = param.Value<string>("password");
                string result = CustomResult.failed("不支持此方法");
                return result;
            };



            // Always a failed result with the same fixed message as encryptFile.
            Post["/signData"] = p =>
            {

                var param = (JObject)JsonConvert.DeserializeObject(Request.Body.AsString());
                string oriData = param.Value<string>("oriData");
                string result = CustomResult.failed("不支持此方法");
                return result;
            };


            // Always a failed result with the same fixed message as encryptFile.
            Post["/verifyData"] = p =>
            {

                var param = (JObject)JsonConvert.DeserializeObject(Request.Body.AsString());
                string oriData = param.Value<string>("oriData");
                string signData = param.Value<string>("signData");
                string result = CustomResult.failed("不支持此方法");
                return result;
            };


            // Takes no body; returns SealService.getKeySealImages wrapped by CustomResult, with
            // only BusinessException mapped.
            Get["/getKeySeals"] = p =>
            {
                string result;
                try
                {
                    var data = SealService.getKeySealImages();
                    result = CustomResult.success(data);
                }
                catch (BusinessException be)
                {
                    result = CustomResult.failed(be.getCode(), be.Message);
                }
                return result;

            };


            // Reads fileId, publicCert and signRet as strings. Value<string> gives null for a
            // missing key, and those nulls go on to SealService.SignSealSaveEx unchanged.
            Post["/SignSealSave"] = p =>
            {
                try
                {
                    //传入参数转换
                    string param = Request.Body.AsString();
                    log.Info("统一签章-param={}", param);

                    var multParam = (JObject)JsonConvert.DeserializeObject(param);
                    string fileId = multParam.Value<string>("fileId");
                    string publicCert = multParam.Value<string>("publicCert");
                    string signRet = multParam.Value<string>("signRet");
                    var data = SealService.SignSealSaveEx(fileId, publicCert, signRet);
                    return CustomResult.success(data);
                    
                }
                catch (BusinessException be)
                {
                    return CustomResult.failed(be.getCode(), be.Message);
                }
                catch (Exception e)
                {
                    return CustomResult.failed(4000, e.Message);
                }

            };


            Post["/SignSealDy"] = p =>
            {
                try
                {
                    //传入参数转换
                    string param = Request.Body.AsString();
                    log.Info("统一签章-param={}", param);

                    JObject multParam = (JObject)JsonConvert.DeserializeObject(param);
                    String fileId = multParam.Value<string>("fileId");
                    JObject rules = multParam.Value<JObject>("rules");
                    // Round-trips the rules object through JSON text to bind it to
                    // SignRuleDyEntity. If rules is absent, Value returns null, SerializeObject
                    // yields "null", and a null entity is passed to the service.
                    SignRuleDyEntity sreDy = JsonConvert.DeserializeObject<SignRuleDyEntity>(JsonConvert.SerializeObject(rules));
                    var data = SealService.SignSealDyEx(fileId, sreDy, 0);
                    return CustomResult.success(data);
                    
                }
                catch (BusinessException be)
                {
                    return CustomResult.failed(be.getCode(), be.Message);
                }
                catch (Exception e)
                {
                    return CustomResult.failed(4000, e.Message);
                }

            };


            Post["/SignSealPos"] = p =>
            {
                try
                {
                    //传入参数转换
                    string param = Request.Body.AsString();
                    log.Info("统一签章-param={}", param);

                    JObject multParam = (JObject)JsonConvert.DeserializeObject(param);
                    String fileId = multParam.Value<string>("fileId");
                    JObject rules = multParam.Value<JObject>("rules");
                    // Same binding as SignSealDy, but into SignRulePosEntity, whose public
                    // properties such as pageNumber, left and top receive the matching keys of
                    // rules.
                    SignRulePosEntity srePos = JsonConvert.DeserializeObject<SignRulePosEntity>(JsonConvert.SerializeObject(rules));
                    var data = SealService.SignSealPosEx(fileId, srePos, 0);
                    return CustomResult.success(data);
                    
                }
                catch (BusinessException be)
                {
                    return CustomResult.failed(be.getCode(), be.Message);
                }
                catch (Exception e)
                {
                    return CustomResult.failed(4000, e.Message);
                }

            };


            Post["/SignSealQf"] = p =>
            {
                try
                {
                    //传入参数转换
                    string param = Request.Body.AsString();
                    log.Info("统一签章-param={}", param);

                    JObject multParam = (JObject)JsonConvert.DeserializeObject(param);
                    String fileId = multParam.Value<string>("fileId");
                    JObject rules = multParam.Value<JObject>("rules");
                    // Same binding as SignSealDy, but into SignRuleQfEntity before calling
                    // SignSealQfEx.
                    SignRuleQfEntity sreQf = JsonConvert.DeserializeObject<SignRuleQfEntity>(JsonConvert.SerializeObject(rules));
                    var data = SealService.SignSealQfEx(fileId, sreQf, 0);
                    return CustomResult.success(data);
                    
                }
                catch (BusinessException be)
                {
                    return CustomResult.failed(be.getCode(), be.Message);
                }
                catch (Exception e)
                {
                    return CustomResult.failed(4000, e.Message);
                }

            };




            // 检测Ukey连接是否正常
            Get["/CheckUkey"] = p =>
            {
                // Takes no body; unlike certInfo, any non-business exception from
                // SealService.CheckUkey is answered with code 4000.
                try
                {
                    var data = SealService.CheckUkey();
                    return CustomResult.success(data);
                }
                catch (BusinessException be)
                {
                 
                    return CustomResult.failed(be.getCode(), be.Message);
                }
                catch (Exception e)
                {
                  
                    return CustomResult.failed(4000, e.Message);
                }

            };


            // Registered after the routes, but the hooks still apply to every route, because Nancy
            // runs them per request.
            Before.AddItemToEndOfPipeline(Util.RefuseOrigin);
            // Adds the same CORS headers as the other modules, on successful and failed results
            // alike.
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
