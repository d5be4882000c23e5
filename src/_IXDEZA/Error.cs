/*
 * Maps numeric result codes 0 and -1 to -11 to fixed user-facing messages and formats them as
 * "code: message". Lookups go through one static table that is built once.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace _IXDEZA
{
    public class Error
    {
        public int Code
        {
            get;set;
        }

        public string Message
        {
            get; set;
        }

        public Error(int code, string error)
        {
            Code = code;
            Message = error;
        }

        static Dictionary<int, Error> Errors = new Dictionary<int, Error>
        {
            { 0, new Error(0, "没有问题，但如果你看到了这条提示，请联系我们") },
            { -1, new Error(-1, "内部错误，请联系我们") },
            { -2, new Error(-2, "内存分配出错，请检查内存是否充足") },
            { -3, new Error(-3, "内部错误，请联系我们") },
            { -4, new Error(-4, "上传的图片太小，请换张照片再试") },
            { -5, new Error(-5, "没有检测到人脸，请换张照片再试") },
            { -6, new Error(-6, "检测到多张人脸，请换张照片再试") },
            { -7, new Error(-7, "人脸不完整，请换张照片再试") },
            { -8, new Error(-8, "内部错误，请联系我们") },
            { -9, new Error(-9, "内部错误，请联系我们") },
            { -10, new Error(-10, "内部错误，请联系我们") },
            { -11, new Error(-11, "无法使用CUDA，可能是环境或硬件不兼容，请联系我们") }
        };
        /// <summary>
        /// Returns the shared instance from the table, so a caller that changes Code or Message
        /// changes it for every later lookup. An unknown code gives null.
        /// </summary>
        public static Error GetError(int code)
        {
            return Errors.Keys.Contains(code) ? Errors[code] : null;
        }

        /// <summary>
        /// For -5 this gives "-5: " followed by its message, while an unknown code such as 42 gives
        /// just "42".
        /// </summary>
        public static string GetFullMessage(int code)
        {
            return Errors.Keys.Contains(code) ? Errors[code].ToString() : code.ToString();
        }

        public override string ToString()
        {
            return $"{Code}: {Message}";
        }
    }
}
