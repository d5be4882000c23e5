/*
 * Builds a multipart/form-data body from a dictionary of text fields. PrepareFormData derives a
 * boundary from the current clock ticks, writes one part per field and a closing delimiter, and
 * stores the UTF-8 bytes that GetFormData later returns.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace _IXDEZA.Net.DataTypes
{
    /// <summary>
    /// multipart/form-data 请求体
    /// </summary>
    public class FormData
    {
        private Dictionary<string, string> fields;
        private byte[] formData;

        public string Boundary { get; private set; }

        public FormData(Dictionary<string, string> fields)
        {
            // The dictionary is kept by reference and is read only when PrepareFormData runs.
            this.fields = fields;
        }

        /// <summary>
        /// 生成分隔符和请求体，须在读取Boundary和GetFormData之前调用
        /// </summary>
        public void PrepareFormData()
        {
            // For example, 255 ticks would give "----ff". Each call makes a new boundary and a new
            // body, so Boundary and the bytes must come from the same call.
            Boundary = "----" + DateTime.Now.Ticks.ToString("x");
            StringBuilder builder = new StringBuilder();
            foreach (var field in fields)
            {
                builder.Append("--").Append(Boundary).Append("\r\n");
                builder.AppendFormat("Content-Disposition: form-data; name=\"{0}\"\r\n\r\n", field.Key);
                builder.Append(field.Value).Append("\r\n");
            }
            builder.Append("--").Append(Boundary).Append("--\r\n");
            formData = Encoding.UTF8.GetBytes(builder.ToString());
        }

        public byte[] GetFormData()
        {
            return formData;
        }
    }
}
