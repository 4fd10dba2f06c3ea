/*
 * Serves a set of local HTTP routes through Nancy for a seal-signing front end: plain version and
 * liveness probes, serviceForAip routes that answer in a "DataBegin::status::payload::DataEnd"
 * text format, and JSON routes that relay calls to remote services. Login checks go to
 * QRCodeService, and the selected seal comes from SealService. The /seal/httpPost route forwards
 * JSON bodies with RestSharp and shares the static token field across requests: it stores a token
 * from a successful reply and puts it into later requests that send "no". Every request passes
 * Util.RefuseOrigin before routing and receives CORS headers afterwards.
 */
using Nancy;
using Nancy.Extensions;
using Newtonsoft.Json.Linq;
using NLog;
using sealClient.control.result;
using sealClient.exception;
using sealClient.pojo;
using sealClient.service;
using sealClient.service.seal;
using sealClient.utils;

namespace sealClient.Modules
{
    public class HomeModule : NancyModule
    {
        /** seal-auth返回的token */
        private static string token;
        /** 日志对象 */
        private ILogger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Routes are registered relative to "/"; the Before and After hooks added at the end of
        /// this constructor apply to every route registered here.
        /// </summary>
        public HomeModule() : base("/")
        {


            Get["/"] = _ =>
            {
                return "1.1";
            };

            Get["/active"] = _ =>
            {
                return "true";
            };

            Get["/version"] = _ =>
            {
                return "1.1";
            };

            // Unlike the plain-text probes, this route wraps a version in a {code, message, data}
            // JSON envelope with code 0.
            Get["/getVersion"] = _ =>
            {
                JObject result = new JObject();
                result.Add("code", 0);
                result.Add("message", "成功");
                JObject data = new JObject();
                data.Add("version", "1.0.2");
                result.Add("data", data);
                return Newtonsoft.Json.JsonConvert.SerializeObject(result);
            };

            Get["/seal/version"] = _ =>
            {


                return "1.1";

            };




            // Checks a login from form fields and answers in the DataBegin/DataEnd text format,
            // with 0 after DataBegin for success and 1 plus a message for each failure.
            Post["/serviceForAip/GetVerifyData"] = _ =>
            {
                //操作
                log.Info("charset={}", Request.Headers["Accept-Charset"].ToString());

                string userCode = Request.Form.USER_ID;
                string certSn = Request.Form.KEY_SN;
                string certDn = Request.Form.KEY_DN;
                string certName = Request.Form.KEY_NAME;
                string password = Request.Form.PWD;
                string keyNo = Request.Form.CARD_ID;

                log.Info(":::login:::certSn==" + certSn);
                // 请求用户信息1
                JObject reqBodyJSON = new JObject();
                reqBodyJSON.Add("userId", userCode);
                reqBodyJSON.Add("certSn", certSn);
                reqBodyJSON.Add("certDn", certDn);
                reqBodyJSON.Add("certName", certName);
                reqBodyJSON.Add("keyNo", keyNo);

                try
                {
                    // 二维码登录验证
                    int resultState = 0;
                    // This literal password selects the ukey path; any other value, including
                    // null, sends the body built so far to the QR-code user check.
                    if ("@::ukey::@".Equals(password))
                    {
                        string localFlag = Util.GetConfigValue("loalServer");
                        // When the "loalServer" config value is exactly "true", the remote check
                        // is skipped and the login counts as state 1.
                        if ("true".Equals(localFlag))
                        {
                            resultState = 1;
                        }
                        else
                        {
                            CertInfoEntity info = HwPostilUtil.Instance().GetUkeyCert();
                            // If no certificate is read, the request goes on without
                            // certStartTime, certEndTime and certType.
                            if (info != null)
                            {
                                reqBodyJSON.Add("certStartTime", info.dtStartDate.ToString("yyyy-MM-dd HH:mm:ss"));
                                reqBodyJSON.Add("certEndTime", info.dtEndDate.ToString("yyyy-MM-dd HH:mm:ss"));
                                reqBodyJSON.Add("certType", info.certType);
                            }

                            // 系统编号
                            string sysmCode = SealService.getSystemCode();
                            // A null or empty system code from SealService falls back to the
                            // "default_system" config value.
                            if (string.IsNullOrEmpty(sysmCode))
                            {
                                //取默认系统编号
                                sysmCode = Util.GetConfigValue("default_system");
                            }
                            reqBodyJSON.Add("system", sysmCode);
                            resultState = QRCodeService.checkUkeyUser(reqBodyJSON);
                        }
                    }
                    else
                    {
                        resultState = QRCodeService.checkQrUser(reqBodyJSON);
                    }

                    // State 1 accepts the login, 2 means the authorization has expired, and 3
                    // means the service is not authorized; any other value, such as the initial 0,
                    // is reported as an unknown user.
                    if (resultState == 1)
                    {
                        // Yields "DataBegin::0::::DataEnd::3": an empty payload, then the number 3
                        // after DataEnd.
                        return "DataBegin::0::" +
                                    "::DataEnd::" 
                                    + 3;
                    }
                    else if (resultState == 2)
                    {
                        log.Info("扫码签登录：'" + userCode + "'用户授权已过期！");

                        return "DataBegin::1::用户授权已过期::DataEnd";
                    }
                    else if (resultState == 3)
                    {
                        log.Info("用户服务未授权！");
                        return "DataBegin::1::用户服务未授权::DataEnd";
                    }
                    log.Info("扫码签登录：'" + userCode + "'用户不存在！");
                    return "DataBegin::1::用户不存在::DataEnd";
                }
                catch (BusinessException e)
                {
                    // Business errors and unexpected errors get the same reply, so the caller
                    // can't tell them apart; the details appear only in the log.
                    log.Info("用户'" + userCode + "'扫码签登录出错：" + e.Message);
                    return "DataBegin::1::登录出错::DataEnd";
                }
                catch (System.Exception e)
                {
                    log.Info("用户'" + userCode + "'扫码签登录出错：" + e.Message);
                    return "DataBegin::1::登录出错::DataEnd";
                }
            };

            // Returns the seal id string selected in SealService, or status 1 when nothing is
            // selected.
            Post["/serviceForAip/GetSealList"] = _ =>
            {
                //操作
                string sIDs = SealService.getSelectSeal();
                log.Info("::::/serviceForAip/GetSealList" + sIDs);
                if(string.IsNullOrEmpty(sIDs))
                {
                    return "DataBegin::1::未选择印章::DataEnd";
                }

        // The payload is the id string, a CRLF, then the id again followed by fixed literal
        // markers; for example, id "S1" gives "DataBegin::0::S1\r\nS1印章1V*+::DataEnd".
        return "DataBegin::0::" +
                    sIDs +
                    "\r\n" +
                    sIDs +
                    "印章" +
                    "1" +
                    "V" +
                    "*" +
                    "+" +
                    "::DataEnd";
            };

            Post["/serviceForAip/GetCurSeal"] = _ =>
            {
                // The body is read and logged only; the forwarded request is built from the
                // selected seal id alone.
                string reqBody = Request.Body.AsString();
                log.Info(reqBody);

                //操作
                string sId = SealService.getSelectSeal();
                JObject reqJSONJObj = new JObject();
                if (string.IsNullOrEmpty(sId))
                {
                    return "DataBegin::1::未选择印章::DataEnd";
                }
                // The remote reply from ApiService.sealHttpPost is returned unchanged, so its
                // format is whatever that service produces.
                reqJSONJObj.Add("S_ID", sId);
                //调用远程 API 获取签名信息
                return ApiService.sealHttpPost("GetCurSeal", reqJSONJObj);
            };

            // Always answers success with an empty payload, whatever the request holds.
            Post["/serviceForAip/GetDocID"] = _ =>
            {
                //操作
                

                return "DataBegin::0::" +
                    "DataEnd";

            };


            // Answers success with the current local time appended after DataEnd.
            Post["/serviceForAip/SealLog"] = _ =>
            {
                //返回生成的时间格式 20220503101820
                string formattedDateTime = System.DateTime.Now.ToString("yyyyMMddHHmmssZ");
                return "DataBegin::0::" +
                    "::DataEnd::" + formattedDateTime;
            };

            // Returns an empty body regardless of input.
            Post["/serviceForAip/PrintNum"] = _ =>
            {
                return "";

            };

            // Relays a JSON body of the form {url, params} as a POST to url and wraps the outcome
            // in CustomResult; params is parsed again as a JSON object from its string form.
            Post["/seal/httpPost"] = _ => {
                object result;
                try
                {
                    string reqBody = Request.Body.AsString();
                    JObject jo = (JObject)Newtonsoft.Json.JsonConvert.DeserializeObject(reqBody);
                    // A missing "url" gives null, which is still passed to Util.IsPlatformUrl; a
                    // rejected address becomes a BusinessException and therefore a failed result.
                    string url = jo.Property("url") == null ? null : jo["url"].ToString();
                    //只转发到配置的印章平台（authServer、sealServer）
                    if (!Util.IsPlatformUrl(url))
                    {
                        throw new BusinessException("不允许转发的地址：" + url);
                    }
                    RestSharp.RestClient client = new RestSharp.RestClient(url);

                    RestSharp.RestRequest request = new RestSharp.RestRequest(RestSharp.Method.POST);
                    request.RequestFormat = RestSharp.DataFormat.Json;

                    //10秒超时
                    request.Timeout = 10000;
                    // The header and the 10000 ms timeout are set before the body is attached.
                    request.AddHeader("Content-Type", "application/json");
                    request.AddHeader("Accept", "*/*");
                    // Params is parsed and attached as the body only when url is present.
                    if (jo.Property("url") != null)
                    {
                        JObject jsonParam = (JObject)Newtonsoft.Json.JsonConvert.DeserializeObject(jo["params"].ToString());

                        if((jsonParam.Property("token")!=null))
                        {
                            // A token of "no" is replaced with the cached token when one exists;
                            // if none is cached, it stays "no" and the next check swaps in the
                            // fixed literal, so "no" never reaches the remote side. Other token
                            // values pass through unchanged.
                            if(jsonParam["token"].ToString().Equals("no")&&!string.IsNullOrEmpty(token))
                            {
                                jsonParam["token"] = token;
                            }
                            //修改固定的token (保障扫码签之后助手不用自动退出升级版的app对话框)
                            if (jsonParam["token"].ToString().Equals("no"))
                            {
                                jsonParam["token"] = "QRCODE_TOKEN_PLACEHOLDER";
                            }
                        }

                        request.AddParameter("application/json", Newtonsoft.Json.JsonConvert.SerializeObject(jsonParam), RestSharp.ParameterType.RequestBody);
                    }
                    log.Debug("::httpPost:: url={0} \\n  params={1}", url, jo["params"].ToString());


                    RestSharp.IRestResponse res = client.Execute(request);
                    int status =(int) res.StatusCode;
                    string content = res.Content;
                    log.Debug("::httpPost:: status={0}  result={1}", status, content);

                    // On HTTP 200 the content must parse as a JSON object; any "token" in it
                    // replaces the cached static token.
                    if (status == 200)
                    {
                        JObject resultObj = (JObject)Newtonsoft.Json.JsonConvert.DeserializeObject(content);
                        if (resultObj.Property("token") != null)
                        {
                            token = resultObj["token"].ToString();
                        }
                        result = CustomResult.success(resultObj);
                    }
                    else
                    {
                        string resultMsg = "调用服务错误";
                        // For non-200 replies, a "code" field in the body overrides the HTTP
                        // status. For example, HTTP 500 with {"code":200} is returned as success,
                        // while {"code":5001,"msg":"x"} becomes failed(5001,"x"). An empty body
                        // gives code 4012 with the default message.
                        if (!string.IsNullOrEmpty(content))
                        {
                            var resultObj = (JObject)Newtonsoft.Json.JsonConvert.DeserializeObject(content);
                            if (resultObj.Property("code") != null)
                            {
                                status =(int) resultObj["code"];
                            }
                            if (status == 200)
                            {
                                // This early return skips the token capture that the 200 path
                                // performs.
                                return CustomResult.success(resultObj);
                            }

                            if (resultObj.Property("msg") != null)
                            {
                                resultMsg = resultObj["msg"].ToString();
                            }
                        }
                        else
                        {
                            status = 4012;
                        }

                        // Thrown inside the try, so the BusinessException handler below turns it
                        // into a failed result carrying this status.
                        throw new BusinessException(status, resultMsg);
                    }

                }
                catch (BusinessException e)
                {
                    result = CustomResult.failed(e.getCode(), e.Message);
                }
                catch (System.Exception e)
                {
                    log.Error(e.Message);
                    // Other errors, such as unparseable JSON or a missing params property, map to
                    // code 4000 with the exception message.
                    result = CustomResult.failed(4000, e.Message);
                }
                return result;
              };
            // 接收 w r 方法调用
            Post["/seal/auth/callMethod"] = _ =>
            {
                // Parsing happens outside the try, so a malformed body throws out of the route
                // instead of becoming a CustomResult.
                string reqBody = Request.Body.AsString();
                JObject jsonObj = (JObject)Newtonsoft.Json.JsonConvert.DeserializeObject(reqBody);
                string method = jsonObj.Value<string>("method");
                JObject param = jsonObj.Value<JObject>("params");
                try
                {
                    log.Info("调用callMethod Method={},param={}", method, reqBody);
                    JObject resultObj = ApiService.callAuthMethod(method, param);
                    // The remote reply's "code" decides the outcome: 0 returns only its "data"
                    // part, and any other code is passed through with its "msg".
                    if (resultObj.Value<int>("code") == 0)
                    {
                        return CustomResult.success(resultObj["data"]);
                    }
                    return CustomResult.failed(resultObj.Value<int>("code"), resultObj.Value<string>("msg"));
                }
                catch (BusinessException e)
                {
                    return CustomResult.failed(e.getCode(), e.Message);
                }
                catch (System.Exception e)
                {
                    log.Error(e.Message);
                    return CustomResult.failed(4000, e.Message);
                }
              };
            // RefuseOrigin runs before every route in this module. The After hook then adds CORS
            // headers that echo the origin chosen by Util.AllowOrigin, allow credentials, and let
            // browsers cache preflight results for 3600 seconds.
            Before.AddItemToEndOfPipeline(Util.RefuseOrigin);
            After.AddItemToEndOfPipeline(ctx =>
            {
                log.Info("HomeModule 跨域。。。。");
                ctx.Response.WithHeader("Access-Control-Allow-Origin", Util.AllowOrigin(ctx))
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
