using System;

namespace sealClient.exception
{
    /// <summary>
    /// 业务异常，带错误码
    /// </summary>
    public class BusinessException : Exception
    {
        private int code;

        public BusinessException(int code, string msg) : base(msg)
        {
            this.code = code;
        }

        public BusinessException(string msg) : this(4000, msg)
        {
        }

        public int getCode()
        {
            return code;
        }
    }
}
