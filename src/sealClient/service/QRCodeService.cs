/*
 * Talks to a remote auth service for QR-code and Ukey login and signing, and keeps the results in
 * static caches shared by all callers. Every request goes through callAuthMethod, which first
 * calls ApiService.getToken(false), adds a random query parameter, posts the request, and retries
 * once with a forced token refresh on code 4304. beforeCall can answer a request from the cache,
 * errorExecute can turn an "已失效" failure from a result poll into a normal reply, and afterCall
 * fills the caches from replies. signData needs a grant stored by afterCall for the same userId,
 * and it records each successful sign on that grant.
 */
using Newtonsoft.Json.Linq;
using NLog;
using RestSharp;
using sealClient.exception;
using sealClient.pojo;
using sealClient.service.seal;
using sealClient.utils;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace sealClient.service
{
    class QRCodeService
    {
        /// <summary>
        /// Shared by every static method, so there is one logger for the class.
        /// </summary>
        private static NLog.ILogger log = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Holds the sign grant for each userId, filled by setGrantInfo and cleared once checkGrant
        /// fails; hasGrant, signData and beforeCall read it.
        /// </summary>
        static Dictionary<string, SignGrantEntity> signGrants = new Dictionary<string, SignGrantEntity>();
        /// <summary>
        /// Holds only status 1 answers. checkQrUser uses the bare userId as key and checkUkeyUser
        /// uses system followed by userId, so both share one dictionary.
        /// </summary>
        static Dictionary<string, int> qrUsers = new Dictionary<string, int>();
        /// <summary>
        /// Random source for the cache-busting "_r" query value in callAuthMethod.
        /// </summary>
        static Random random = new Random();

        /// <summary>
        /// True only when an entry exists for userId, is non-null and passes checkGrant; a missing
        /// key returns false without calling the service.
        /// </summary>
        public static bool hasGrant(string userId)
        {
            if (signGrants.ContainsKey(userId))
            {
                SignGrantEntity se = signGrants[userId];
                if (se == null || !se.checkGrant())
                {
                    return false;
                }
                return true;
            }
            return false;
        }
        /// <summary>
        /// On code 0 returns the service's "data" integer; any other code becomes BusinessException
        /// 6001 carrying the service's msg.
        /// </summary>
        public static int  addUkeyUserAuth(JObject param)
        {
            JObject obj = QRCodeService.callAuthMethod("/auth/addUkeyUserAuth", param);
            if (obj.Value<int>("code") == 0)
            {
                 return obj.Value<int>("data");  
            }
            else
            {
                throw new BusinessException(6001, "检查Ukey授权出错：" + obj.Value<string>("msg"));
            }
        }
        public static int checkUkeyUser(JObject param)
        {
            string method = "/auth/getUkeyUserStatus";
            string userId = param.Value<string>("userId");
            string system = param.Value<string>("system");

            // A cached answer skips the remote call entirely, and only status 1 is ever cached, so
            // any other status is asked for again on every call.
            if (qrUsers.ContainsKey(system + userId))
            {
                return qrUsers[(system + userId)];
            }

            JObject obj = callAuthMethod(method, param);
            if (obj.Value<int>("code") == 0)
            {
                if (obj.Value<int>("data") == 1)
                {
                    // Add is reached only when the key is absent, because of the ContainsKey check
                    // above.
                    qrUsers.Add((system + userId), 1);
                }
                return  obj.Value<int>("data");
            }
            else
            {
                throw new BusinessException(6001, "检查Ukey授权出错：" + obj.Value<string>("msg"));
            }
        }
        public static int checkQrUser(JObject param)
        {
            string method = "/auth/getUserStatus";
            string userId = param.Value<string>("userId");
            // Same caching rule as checkUkeyUser, but the key is userId alone.
            if (qrUsers.ContainsKey(userId))
            {
                return qrUsers[userId];
            }

            JObject obj = QRCodeService.callAuthMethod(method, param);
            if (obj.Value<int>("code") == 0)
            {
                if (obj.Value<int>("data") == 1)
                {
                    qrUsers.Add(userId, 1);
                }
                return obj.Value<int>("data");
            }
            else
            {
                throw new BusinessException(6001, "检查扫码授权出错：" + obj.Value<string>("msg"));
            }
        }

        public static JObject stopSign(string uniqueId,string platform)
        {
            string method = "/auth/qrCodeStopSign";

            JObject jsonParam = new JObject();
            jsonParam.Add("uniqueId", uniqueId);
            jsonParam.Add("platform", platform);

            return callAuthMethod(method, jsonParam);

        }

        public static JObject signData(JObject param)
        {
            string method = "/auth/qrCodeSealSign";
            string userId = param.Value<string>("userId");
            if (!signGrants.ContainsKey(userId))
            {
                // With no grant stored for this user, the document is reloaded through FileService
                // and then the expiry error is thrown. A grant that is present but null, or that
                // fails checkGrant, throws without a reload.
                FileService.ReLoadFile(param.Value<string>("uniqueId"),true);
                throw new BusinessException(6001, "签署授权码已过期！");
            }
            SignGrantEntity se = signGrants[userId];
            if (se == null || !se.checkGrant())
            {
                throw new BusinessException(6001, "签署授权码已过期！");
            }
            
            JObject obj = QRCodeService.callAuthMethod(method, param);
            if (obj.Value<int>("code") == 0)
            {
                // The sign is recorded only after the server accepts it; once checkGrant fails the
                // grant is dropped, so later calls hit the "expired" branch.
                se.recordSign();
                if (!se.checkGrant())
                {
                    signGrants.Remove(userId);
                }

                return obj;
            }
            else
            {
                FileService.ReLoadFile(param.Value<string>("uniqueId"),true);
                // A failed sign reloads the document and passes the server's own code and msg on
                // to the caller.
                throw new BusinessException(obj.Value<int>("code"),obj.Value<string>("msg"));
            }
        }
       
        /// <summary>
        /// Returns a cached reply for the given method path, or null when nothing cached applies.
        /// The checks use Contains, so "/auth/qrCodeLogin" also matches "/auth/qrCodeLoginResult".
        /// </summary>
        public static JObject beforeCall(string method, JObject rparams)
        {
            if (method.Contains("/auth/qrCodeLogin"))
            {
                bool relogin  = rparams.Value<bool>("relogin");
                string platform = rparams.Value<string>("platform");
                string appkey = rparams.Value<string>("appKey");
                // relogin true drops the cached user, so the code below always falls through to
                // clearing it.
                if (relogin.Equals(true))
                {
                    currentUser = null;
                }
                if (currentUser != null && currentUser.userId != null)
                {
                    string currentPlatform = currentUser.platform;
                    string currentAppkey = currentUser.appkey;
                    if (currentPlatform.Equals(platform) && currentAppkey.Equals(appkey))
                    {
                        log.Info("获取缓存用户信息:{}", currentUser.returnValue.ToString());

                        long nowTime = Util.getNowTimeStamp();
                        // Reuses the cached login only while overTime is more than 100 ahead of
                        // the current timestamp. For example, overTime 1000 and now 950 give 50,
                        // so the cache is not reused.
                        if (currentUser.overTime - nowTime > 100) //双方时差控制...
                        {
                            return currentUser.returnValue;
                        }
                    }
                }
                // Any login request that did not return above clears currentUser, which also drops
                // the seal list cached on it.
                currentUser = null;
            }
            // Returns the seal list that afterCall stored for the current user.
            if (method.Contains("/auth/qrCodeSealList") && currentUser != null && currentUser.userSeals != null)
            {
                return currentUser.userSeals;                        
            }

            if (method.Contains("/auth/qrCodeSign"))
            {
                string userId = rparams.Value<string>("userId");
                if (signGrants.ContainsKey(userId))
                {
                    SignGrantEntity se = signGrants[userId];
                    // A cached grant that still passes checkGrant is answered with the reply that
                    // created it; a failing grant is removed so the request goes to the service.
                    if (se.checkGrant())
                    {
                        return se.returnValue;
                    }
                    signGrants.Remove(userId);
                }
            }
            return null;
        }

        /// <summary>
        /// Handles only sign-result and login-result polls. When "data" is missing or not an object
        /// and msg contains "已失效", it builds a reply with code 0 and data.qrStatus 2; otherwise it
        /// returns null.
        /// </summary>
        public static JObject errorExecute(string method, JObject retValue)
        {
            if (method.Contains("/auth/qrCodeSignResult"))
            {
                // Compares the JToken's runtime type name, so a "data" array or plain value counts
                // as "not an object" here.
                if( ((retValue["data"] == null) || (!retValue["data"].GetType().Name.Equals("JObject"))) )
                {
                    if (retValue.Value<string>("msg").Contains("已失效"))
                    {
                        JObject ret = new JObject();
                        ret.Add("code", 0);
                        ret.Add("msg", retValue.Value<string>("msg"));
                        JObject data = new JObject();
                        data.Add("qrStatus", 2); //2,失效
                        ret.Add("data", data);

                        return ret;
                    }
                }
            }

            if (method.Contains("/auth/qrCodeLoginResult"))
            {
                log.Info("登录结果查询:" + retValue.ToString());
                if( ((retValue["data"] == null) || (!retValue["data"].GetType().Name.Equals("JObject"))) )
                {
                    if (retValue.Value<string>("msg").Contains("已失效"))
                    {
                        JObject ret = new JObject();
                        ret.Add("code", 0);
                        ret.Add("msg", retValue.Value<string>("msg"));
                        JObject data = new JObject();
                        data.Add("qrStatus", 2); //2,失效
                        ret.Add("data", data);
                        return ret;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Fills the caches from replies: a sign-result with object data goes to setGrantInfo, a
        /// login-result with object data goes to setCurrentUser, and a non-empty seal list is kept
        /// for the current user.
        /// </summary>
        public static void afterCall(string method, JObject rparams, JObject retValue)
        {
            if (method.Contains("/auth/qrCodeSignResult"))
            {
                if ((retValue["data"] != null) && (retValue["data"].GetType().Name.Equals("JObject")))
                {
                    string userId = rparams.Value<string>("userId");
                    string platform = rparams.Value<string>("platform");
                    string appkey = rparams.Value<string>("appKey");

                    setGrantInfo(userId, platform, appkey, retValue);
                }
            }

            if (method.Contains("/auth/qrCodeLoginResult"))
            {
                log.Info("登录结果查询:" + retValue.ToString());
                string platform  = rparams.Value<string>("platform");
                string appkey = rparams.Value<string>("appKey");
                if ((retValue["data"] != null) && (retValue["data"].GetType().Name.Equals("JObject")))
                {
                    setCurrentUser(platform, appkey, retValue);
                }
            }

            if (method.Contains("/auth/qrCodeSealList") && (retValue["data"] != null) && (retValue["data"].GetType().Name.Equals("JArray")) && currentUser != null )
            {
                if(retValue.Value<JArray>("data").Count > 0)
                {
                    string userId = rparams.Value<string>("userId");
                    // The seal list is kept only when it belongs to the logged-in user, so
                    // beforeCall never returns another user's seals.
                    if (currentUser.userId.Equals(userId))
                    {
                        currentUser.userSeals = retValue;
                    }
                }
            }
        }

        public static JObject callAuthMethod(string method, JObject rparams)
        {
           
            // Called before validating method, so a token is requested even for an empty method.
            ApiService.getToken(false);
            if (string.IsNullOrEmpty(method))
            {
                throw new BusinessException("调用方法method为空！");
            }

            // For example, "auth/x" becomes "/auth/x", so the '?' test below can never match at
            // index 0.
            if (!method.StartsWith("/"))
            {
                method = "/" + method;
            }

            //防止缓存
            if (method.IndexOf("?") > 0)
            {
                // Appends a value from 1 to 999, which makes each URL differ, for example
                // "/auth/getUserStatus?_r = 537".
                method = method + "&_r = " + random.Next(1, 1000).ToString();
            }
            else
            {
                method = method + "?_r = " + random.Next(1, 1000).ToString();
            }

            JObject ret = ApiService.httpPost(method, rparams);

            // Code 4304 triggers exactly one forced token refresh and a repost with the same URL,
            // and the second reply is returned whatever its code.
            if (ret.Value<int>("code") == 4304)
            {
                ApiService.getToken(true); 
                ret = ApiService.httpPost(method, rparams);
                return  ret;
            }

            return ret;
        }

        /// <summary>
        /// Single cached login, which beforeCall reuses and afterCall replaces; it also carries the
        /// cached seal list.
        /// </summary>
        static QrUserEntity currentUser = null;
        /// <summary>
        /// Caches the user only when qrStatus is "1"; other statuses leave currentUser unchanged.
        /// </summary>
        private static void setCurrentUser(string platform, string appkey, JObject ret)
        {
            JObject info = ret.Value<JObject>("data");
            string qrStatus = info.Value<string>("qrStatus");
            if (!String.IsNullOrEmpty(qrStatus) && qrStatus.Equals("1"))
            {
               
                string userId = info.Value<string>("userId");
                QrUserEntity user = new QrUserEntity();
                user.userId = userId;
                user.platform = platform;
                user.appkey = appkey;
                if (info.ContainsKey("expire"))
                {
                    int expire = info.Value<int>("expire");
                    // expire is scaled by 1000 so it can be compared with Util.getNowTimeStamp in
                    // beforeCall. For example, expire 1700000000 gives overTime 1700000000000.
                    user.overTime = expire * 1000L;       
                }
                else
                {
                    // Without "expire", the end time is parsed from the fixed "yyyy-MM-dd
                    // HH:mm:ss" text, so any other format throws FormatException.
                    DateTime overDt = DateTime.ParseExact(info.Value<string>("effectiveEndTime"), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                    user.overTime = Util.getTimeStamp(overDt);   
                }

                user.returnValue = ret;
                currentUser = user;
                log.Info("设置缓存用户信息:{},overTime={}", currentUser.returnValue.ToString(),currentUser.overTime);
            }
        }

        /// <summary>
        /// Stores a grant only when qrStatus is "1". grantType 1 sets a count in remainder, and
        /// grantType 2 sets an end time in overTime; any other type stores the entry with neither
        /// field set.
        /// </summary>
        private static void setGrantInfo(string userId, string platform, string appkey, JObject ret)
        {
            JObject info = ret.Value<JObject>("data");
            log.Info("设置签署授权:userId={},info={}",userId, info.ToString());

            string qrStatus = info.Value<string>("qrStatus");

            if (!string.IsNullOrEmpty(qrStatus) && qrStatus.Equals("1"))
            {
                SignGrantEntity se = new SignGrantEntity();
                se.platform = platform;
                se.appkey = appkey;
                se.returnValue = ret;

                int grantType = info.Value<int>("grantType");
                if (grantType == 1)
                {
                    se.remainder = info.Value<long>("grantVal");
                    log.Info("设置签署授权次数：{}", se.remainder);
                }

                if (grantType == 2)
                {
                    string grantTime = info.Value<string>("grantTime"); //yyyy-MM-dd HH:mm:ss

                    long ms = 0;
                    // A '-' after the first character marks date text; anything else is read as a
                    // number.
                    if (grantTime.IndexOf("-") > 0)
                    {
                        DateTime epoch = TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1));
                        // Subtracts the local-time epoch, and the cast drops fractional seconds
                        // before scaling. For example, in UTC+8 "1970-01-01 08:00:10" gives 10
                        // seconds, so ms is 10000.
                        ms = (long)(DateTime.ParseExact(info.Value<string>("grantTime"), "yyyy-MM-dd HH:mm:ss", null) - epoch).TotalSeconds * 1000;
                    }
                    else
                    {
                        ms = info.Value<long>("grantTime");
                    }

                    // grantVal is added as seconds. Continuing the example, a grantVal of 60 gives
                    // overTime 10000 + 60000 = 70000.
                    se.overTime = ms + info.Value<long>("grantVal") * 1000;
                    log.Info("设置签署授权过期：{}", se.overTime);
                    se.remainder = 0;
                }


                // A new grant replaces any earlier one for the same user rather than adding to it.
                if (signGrants.ContainsKey(userId))
                {
                    signGrants[userId] = se;
                    return;
                }
                signGrants.Add(userId, se);
            }

        }

    }
}
